// Stand-in for Unity's player loop and engine services (frame loop, coroutines, Time, Application,
// Debug, SceneManager, GUIUtility), so the mod's code runs without the Unity
// engine. PlayerLoopStandIn and StandInDebug are the hooks the runner and tests drive it with.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class PlayerLoopStandIn
    {
        public enum Msg { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit }
        private static readonly string[] s_MsgNames = Enum.GetNames(typeof(Msg));
        private static readonly Dictionary<Type, MethodInfo[]> s_Methods = new();
        internal static readonly List<Transform> s_Roots = new();
        internal static readonly List<MonoBehaviour> s_Behaviours = new();
        internal static readonly List<(Object obj, float due)> s_PendingDestroy = new();
        internal static readonly List<Coroutine> s_Coroutines = new();
        private static readonly Queue<(string name, LoadSceneMode mode, AsyncOperation op)> s_PendingLoads = new();
        private static int s_NextSceneHandle = 2;

        // Length of one simulated frame (Time.deltaTime before timeScale).
        public static float FrameDeltaTime = 1f / 60f;
        // Set by Application.Quit(); the runner stops and calls Quit().
        public static bool QuitRequested { get; internal set; }
        // Called with the scene name while a scene loads, after the old scene's objects are gone:
        // the game stand-in builds the new scene's objects here.
        public static Action<string> SceneLoader;
        public static event Action BeforeFrame;
        public static event Action AfterFrame;

        public static void Tick()
        {
            Time.Advance(FrameDeltaTime);
            BeforeFrame?.Invoke();
            while (s_PendingLoads.Count > 0)
            {
                var (name, mode, op) = s_PendingLoads.Dequeue();
                LoadSceneNow(name, mode);
                op.Complete();
            }
            var behaviours = s_Behaviours.ToArray();
            foreach (var b in behaviours)
                if (!b.m_Started && b.isActiveAndEnabled) { b.m_Started = true; Send(b, Msg.Start); }
            // FixedUpdate runs exactly once per Tick, whatever fixedDeltaTime is; Unity runs it
            // zero or more times per frame to keep pace with fixedDeltaTime.
            foreach (var b in behaviours) if (b.m_Started && b.isActiveAndEnabled) Send(b, Msg.FixedUpdate);
            foreach (var b in behaviours) if (b.m_Started && b.isActiveAndEnabled) Send(b, Msg.Update);
            // WaitForEndOfFrame and WaitForFixedUpdate get no timing of their own here. Like any
            // yield other than WaitForSeconds, a Coroutine or an AsyncOperation, they resume at
            // this point in the next Tick. Unity resumes them at the end of the same frame or
            // after the next FixedUpdate.
            foreach (var co in s_Coroutines.ToArray()) if (co.m_LastFrame != Time.frameCount) Step(co);
            s_Coroutines.RemoveAll(c => c.m_Done);
            foreach (var b in behaviours) if (b.m_Started && b.isActiveAndEnabled) Send(b, Msg.LateUpdate);
            AfterFrame?.Invoke();
            foreach (var p in s_PendingDestroy.ToArray())
                if (p.due <= Time.time) { s_PendingDestroy.Remove(p); DestroyNow(p.obj); }
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            InputSystem.Keyboard.EndFrame();
        }

        public static void Quit()
        {
            QuitRequested = true;
            foreach (var b in s_Behaviours.ToArray()) if (!b.m_Destroyed) Send(b, Msg.OnApplicationQuit);
            Application.RaiseQuitting();
        }

        // Loads a scene at once (the runner's start-up); SceneManager.LoadScene waits for the next Tick.
        public static void LoadSceneNow(string name) => LoadSceneNow(name, LoadSceneMode.Single);
        internal static void LoadSceneNow(string name, LoadSceneMode mode)
        {
            var old = SceneManager.s_ActiveScene;
            var scene = new Scene(name, s_NextSceneHandle++);
            if (mode == LoadSceneMode.Single)
            {
                foreach (var r in s_Roots.ToArray()) if (!r.m_GameObject.m_DontDestroy) DestroyNow(r.m_GameObject);
                s_PendingDestroy.RemoveAll(p => Object.IsNull(p.obj));
                SceneManager.s_ActiveScene = scene;
                Time.timeSinceLevelLoad = 0f;
                SceneManager.RaiseUnloaded(old);
                SceneManager.RaiseActiveChanged(old, scene);
            }
            SceneLoader?.Invoke(name);
            SceneManager.RaiseLoaded(scene, mode);
        }

        internal static AsyncOperation RequestSceneLoad(string name, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            s_PendingLoads.Enqueue((name, mode, op));
            return op;
        }

        internal static void Register(MonoBehaviour mb, bool active)
        {
            s_Behaviours.Add(mb);
            if (active) Activate(mb);
        }

        private static void Activate(MonoBehaviour mb)
        {
            if (!mb.m_Awoken) { mb.m_Awoken = true; Send(mb, Msg.Awake); }
            if (mb.isActiveAndEnabled) Send(mb, Msg.OnEnable);
        }

        internal static void OnCreatedTree(GameObject root)
        {
            foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (!mb.m_Destroyed) Register(mb, mb.m_GameObject.activeInHierarchy);
        }

        // Runs a change (SetActive, SetParent) and sends Awake/OnEnable/OnDisable to the behaviours
        // whose GameObject became active or inactive in the hierarchy through it.
        internal static void ChangeActivation(GameObject root, Action change)
        {
            var tree = new List<GameObject>();
            GameObject.CollectObjects(root, true, tree);
            var before = tree.ConvertAll(g => g.activeInHierarchy);
            change();
            for (int i = 0; i < tree.Count; i++)
            {
                bool now = tree[i].activeInHierarchy;
                if (now == before[i]) continue;
                foreach (var c in tree[i].m_Components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_Destroyed)
                    {
                        if (now) Activate(mb);
                        else if (mb.m_Awoken && mb.m_Enabled) Send(mb, Msg.OnDisable);
                    }
            }
        }

        public static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj)) return;
            if (obj is Transform) { obj = ((Transform)obj).m_GameObject; }
            if (obj is GameObject go)
            {
                var tree = new List<GameObject>();
                GameObject.CollectObjects(go, true, tree);
                var active = tree.ConvertAll(g => g.activeInHierarchy);
                for (int i = 0; i < tree.Count; i++)
                    foreach (var c in tree[i].m_Components.ToArray())
                        if (c is MonoBehaviour mb && mb.m_Awoken && active[i] && mb.m_Enabled) Send(mb, Msg.OnDisable);
                foreach (var g in tree)
                    foreach (var c in g.m_Components.ToArray())
                        if (c is MonoBehaviour mb && mb.m_Awoken) Send(mb, Msg.OnDestroy);
                go.transform.Siblings.Remove(go.transform);
                foreach (var g in tree) { g.m_Destroyed = true; foreach (var c in g.m_Components) c.m_Destroyed = true; }
            }
            else if (obj is Component comp)
            {
                if (comp is MonoBehaviour mb && mb.m_Awoken)
                {
                    if (mb.isActiveAndEnabled) Send(mb, Msg.OnDisable);
                    Send(mb, Msg.OnDestroy);
                }
                comp.m_Destroyed = true;
                comp.m_GameObject?.m_Components.Remove(comp);
            }
            else obj.m_Destroyed = true;
        }

        internal static void Send(MonoBehaviour mb, Msg msg)
        {
            var type = mb.GetType();
            if (!s_Methods.TryGetValue(type, out var ms))
            {
                ms = new MethodInfo[s_MsgNames.Length];
                for (int i = 0; i < ms.Length; i++)
                    for (var t = type; t != null && t != typeof(MonoBehaviour) && ms[i] == null; t = t.BaseType)
                        ms[i] = t.GetMethod(s_MsgNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_Methods[type] = ms;
            }
            var m = ms[(int)msg];
            if (m == null) return;
            // A message method returning IEnumerator is started as a coroutine whichever message
            // it is; Unity does this for Start but not for Awake or Update.
            try { if (m.Invoke(mb, null) is IEnumerator routine) StartCoroutine(mb, routine); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            var co = new Coroutine { m_Owner = owner, m_Routine = routine };
            co.m_Stack.Push(routine);
            s_Coroutines.Add(co);
            Step(co);
            return co;
        }

        private static void Step(Coroutine co)
        {
            if (co.m_Done) return;
            co.m_LastFrame = Time.frameCount;
            if (Object.IsNull(co.m_Owner) || !co.m_Owner.m_GameObject.activeInHierarchy) { co.m_Done = true; return; }
            switch (co.m_Wait)
            {
                case WaitForSeconds when Time.time < co.m_WaitUntil: return;
                case Coroutine c when !c.m_Done: return;
                case AsyncOperation op when !op.isDone: return;
            }
            co.m_Wait = null;
            while (co.m_Stack.Count > 0)
            {
                var top = co.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.m_Done = true; return; }
                if (!more) { co.m_Stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { co.m_Stack.Push(nested); continue; }
                if (y is WaitForSeconds w) co.m_WaitUntil = Time.time + w.m_Seconds;
                co.m_Wait = y;
                return;
            }
            co.m_Done = true;
        }
    }

    public partial class YieldInstruction { }
    public partial class WaitForEndOfFrame : YieldInstruction { }
    public partial class WaitForFixedUpdate : YieldInstruction { }
    public partial class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal readonly Stack<IEnumerator> m_Stack = new();
        internal bool m_Done;
        internal object m_Wait;
        internal float m_WaitUntil;
        internal int m_LastFrame;
    }
    public partial class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> m_Completed;
        public bool isDone { get; private set; }
        /// <summary>
        /// Unity reports progress between 0 and 1 while loading, and it holds a scene load at 0.9
        /// while allowSceneActivation is false. Here progress is only 0 or 1, and
        /// allowSceneActivation is never read, so a load always completes on the next Tick.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed { add { if (isDone) value(this); else m_Completed += value; } remove => m_Completed -= value; }
        internal void Complete() { isDone = true; var c = m_Completed; m_Completed = null; c?.Invoke(this); }
    }

    public static partial class Time
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeSinceLevelLoad { get; internal set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // Each frame advances by the fixed FrameDeltaTime, not by wall-clock time; only
            // realtimeSinceStartup follows the real clock. deltaTime also stays the same inside
            // FixedUpdate, where Unity returns fixedDeltaTime, which nothing here reads.
            deltaTime = dt * timeScale;
            time += deltaTime;
            timeSinceLevelLoad += deltaTime;
        }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum StackTraceLogType { None = 0, ScriptOnly = 1, Full = 2 }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        private static readonly Dictionary<LogType, StackTraceLogType> s_StackTraceTypes = new();
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => s_StackTraceTypes[logType] = stackTraceType;
        public static StackTraceLogType GetStackTraceLogType(LogType logType) => s_StackTraceTypes.TryGetValue(logType, out var t) ? t : StackTraceLogType.ScriptOnly;
        public static bool isPlaying => true;
        /// <summary>
        /// Unity's Application.version is read-only and comes from the build; here it can be set
        /// and defaults to 1.0.0.
        /// </summary>
        public static string version { get; set; } = "1.0.0";
        public static void Quit() => PlayerLoopStandIn.QuitRequested = true;
        /// <summary>
        /// The exit code is ignored, unlike in Unity, where it becomes the process exit code. Like
        /// Quit(), this only sets QuitRequested, and the process goes on until the runner stops.
        /// </summary>
        public static void Quit(int exitCode) => Quit();
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public static partial class Debug
    {
        // Unity log lines are echoed to stdout like BepInEx does (set false to keep them quiet).
        public static bool StandInEcho = true;
        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, null);
        public static void LogException(Exception exception) => Write(LogType.Exception, $"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? "");
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));

        private static void Write(LogType type, object message, string stackTrace)
        {
            string text = message?.ToString() ?? "Null";
            stackTrace ??= Application.GetStackTraceLogType(type) == StackTraceLogType.None ? "" : new StackTrace(2, false).ToString();
            if (StandInEcho)
            {
                string level = type switch { LogType.Log => "Message", LogType.Warning => "Warning", _ => "Error" };
                Console.Out.WriteLine(type == LogType.Exception ? $"[{level}:Unity] {text}\n{stackTrace}" : $"[{level}:Unity] {text}");
                Console.Out.Flush();
            }
            Application.RaiseLog(text, stackTrace, type);
        }
    }

    public partial class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    // Debug helpers for the runner: the active UI tree as text, and clicking a button by name.
    public static partial class StandInDebug
    {
        public static string DescribeActiveTree()
        {
            var sb = new StringBuilder();
            foreach (var r in PlayerLoopStandIn.s_Roots.ToArray()) Describe(r.m_GameObject, 0, sb);
            return sb.ToString();
        }

        private static void Describe(GameObject go, int depth, StringBuilder sb)
        {
            if (!go.activeInHierarchy || (go.hideFlags & HideFlags.HideInHierarchy) != 0) return;
            sb.Append(' ', depth * 2).Append(go.name);
            var tmp = go.GetComponent<TMPro.TMP_Text>();
            if (tmp != null) sb.Append(" \"").Append((tmp.text ?? "").Replace("\n", "\\n")).Append('"');
            var btn = go.GetComponent<UI.Button>();
            if (btn != null) sb.Append(btn.IsInteractable() ? " [button]" : " [button, disabled]");
            sb.Append('\n');
            foreach (var ch in go.transform.m_Children.ToArray()) Describe(ch.m_GameObject, depth + 1, sb);
        }

        // Every active GameObject, depth first in sibling order.
        public static List<GameObject> ActiveObjects()
        {
            var all = new List<GameObject>();
            foreach (var r in PlayerLoopStandIn.s_Roots.ToArray()) GameObject.CollectObjects(r.m_GameObject, false, all);
            return all;
        }

        public static GameObject FindActive(string name) => ActiveObjects().Find(g => g.name == name);

        public static bool Click(string name)
        {
            foreach (var go in ActiveObjects())
            {
                if (go.name != name) continue;
                foreach (var b in go.GetComponentsInChildren<UI.Button>(false))
                    if (b.isActiveAndEnabled && b.IsInteractable()) return b.Press();
            }
            return false;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public partial struct Scene : IEquatable<Scene>
    {
        private readonly string m_Name;
        private readonly int m_Handle;
        internal Scene(string name, int handle) { m_Name = name; m_Handle = handle; }
        public string name => m_Name;
        public int handle => m_Handle;
        public bool isLoaded => m_Handle != 0;
        public bool IsValid() => m_Handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            var self = this;
            return PlayerLoopStandIn.s_Roots.ConvertAll(t => t.gameObject).FindAll(g => g.scene == self).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static partial class SceneManager
    {
        internal static Scene s_ActiveScene = new Scene("Init", 1);
        internal static readonly Scene s_DontDestroyScene = new Scene("DontDestroyOnLoad", -1);
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        /// <summary>
        /// This is always 1, and GetSceneByName only finds the active scene, even after additive
        /// loads; Unity counts and finds every loaded scene.
        /// </summary>
        public static int sceneCount => 1;
        public static Scene GetActiveScene() => s_ActiveScene;
        public static Scene GetSceneByName(string name) => name == s_ActiveScene.name ? s_ActiveScene : default;
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => PlayerLoopStandIn.RequestSceneLoad(sceneName, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => PlayerLoopStandIn.RequestSceneLoad(sceneName, mode);
        internal static void RaiseLoaded(Scene s, LoadSceneMode m) => sceneLoaded?.Invoke(s, m);
        internal static void RaiseUnloaded(Scene s) => sceneUnloaded?.Invoke(s);
        internal static void RaiseActiveChanged(Scene a, Scene b) => activeSceneChanged?.Invoke(a, b);
    }
}
