// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform, RectTransform,
// Behaviour, MonoBehaviour, ScriptableObject), so the mod's code runs without the Unity engine.
// Destroyed objects compare equal to null; the frame loop in PlayerLoop.cs drives the behaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a scene graph as plain managed objects. Each GameObject holds its Transform at index 0
    /// of its component list, transforms link through parent and child lists, and parentless
    /// transforms live in PlayerLoopStandIn.s_Roots. Instantiate copies a whole hierarchy member by
    /// member, records each original-to-copy pair in a map, then re-points references through that
    /// map. Destroy only queues the object with a due time for the player loop. Activation changes
    /// and reparenting go through PlayerLoopStandIn.ChangeActivation so behaviours can be told of
    /// the change.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        /// <summary>
        /// No three-type constructor exists, so m_Type2 always stays null here, while Unity's
        /// attribute also takes a third required type.
        /// </summary>
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) { m_Type1 = requiredComponent2; }
    }
    [AttributeUsage(AttributeTargets.Field)] public partial class SerializeField : Attribute { }

    public partial class Object : Il2CppSystem.Object
    {
        internal string m_Name = "";
        internal bool m_Destroyed;
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => unchecked((int)(long)Pointer);
        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        internal static bool IsNull(Object o) => o is null || o.m_Destroyed;
        public static bool operator ==(Object x, Object y) => IsNull(x) ? IsNull(y) : !IsNull(y) && ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        internal Object CloneRaw()
        {
            // MemberwiseClone copies every field, private and non-serialized ones included, unlike
            // Unity's Instantiate, which carries over only serialized fields.
            var c = (Object)MemberwiseClone();
            c.SetPointer(NewPointer());
            return c;
        }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, true, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, true, (position, rotation));
        public static Object Instantiate(Object original) => Clone(original, null, true, null);

        private static T Clone<T>(T original, Transform parent, bool worldPositionStays, (Vector3 pos, Quaternion rot)? at) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo is null)
            {
                var copy = original.CloneRaw();
                copy.m_Name = original.m_Name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var clone = GameObject.CloneTree(srcGo, map);
            clone.m_Name = srcGo.m_Name + "(Clone)";
            foreach (var kv in map) RemapFields(kv.Value, map);
            var t = clone.transform;
            Vector3 worldPos = srcGo.transform.position;
            if (IsNull(parent)) PlayerLoopStandIn.s_Roots.Add(t);
            else { t.m_Parent = parent; parent.m_Children.Add(t); }
            // The given rotation is stored as the local rotation even when there is a parent,
            // whereas Unity treats it as a world rotation.
            if (at.HasValue) { t.position = at.Value.pos; t.localRotation = at.Value.rot; }
            else if (worldPositionStays && !IsNull(parent)) t.position = worldPos;
            PlayerLoopStandIn.OnCreatedTree(clone);
            return original is GameObject ? (T)(Object)clone : (T)map[original];
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_RefFields = new();
        // Fields that point into the cloned hierarchy are re-pointed at the copies; events get a
        // fresh event with the same listeners, and a RectOffset its own copy.
        private static void RemapFields(Object obj, Dictionary<Object, Object> map)
        {
            var type = obj.GetType();
            if (!s_RefFields.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.FieldType.IsValueType && f.FieldType != typeof(string) && !f.IsInitOnly) list.Add(f);
                s_RefFields[type] = fields = list.ToArray();
            }
            foreach (var f in fields)
            {
                var v = f.GetValue(obj);
                // Only direct fields are re-pointed. A list or array field stays the same instance
                // shared with the original, and references inside it still point at the original
                // hierarchy. Unity instead gives the copy its own serialized collections with such
                // references remapped.
                if (v is Object o && map.TryGetValue(o, out var copy)) f.SetValue(obj, copy);
                else if (v is Events.UnityEventBase e) f.SetValue(obj, e.CloneWithListeners());
                else if (v is RectOffset r) f.SetValue(obj, new RectOffset(r.left, r.right, r.top, r.bottom));
            }
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!IsNull(obj)) PlayerLoopStandIn.s_PendingDestroy.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) => PlayerLoopStandIn.DestroyNow(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored here, while Unity refuses to destroy an asset unless it
        /// is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => PlayerLoopStandIn.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Marks the whole tree's root even when handed a nested object, while Unity honors
            // only root objects and warns otherwise.
            if (!IsNull(go)) go.transform.root.gameObject.m_DontDestroy = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object { var a = FindObjectsOfType<T>(includeInactive); return a.Length > 0 ? a[0] : null; }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        /// <summary>
        /// Searches only the scene hierarchy, so ScriptableObjects and other loaded non-scene
        /// objects are never returned, unlike Unity.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var result = new List<T>();
            foreach (var root in PlayerLoopStandIn.s_Roots.ToArray())
                if (typeof(T).IsAssignableFrom(typeof(GameObject))) GameObject.CollectObjects(root.gameObject, includeInactive, result);
                else result.AddRange(root.gameObject.GetComponentsInChildren<T>(includeInactive));
            return result.ToArray();
        }
    }

    public partial class GameObject : Object
    {
        internal List<Component> m_Components = new();
        internal bool m_ActiveSelf = true;
        internal bool m_DontDestroy;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            m_Name = name ?? "";
            var t = new Transform { m_GameObject = this };
            m_Components.Add(t);
            PlayerLoopStandIn.s_Roots.Add(t);
            foreach (var c in components) AddComponent(c);
        }

        public Transform transform => (Transform)m_Components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when a tag the project does not define
        /// is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public Scene scene => m_DontDestroy || transform.root.gameObject.m_DontDestroy ? SceneManager.s_DontDestroyScene : SceneManager.s_ActiveScene;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t is not null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf || t.m_GameObject.m_Destroyed) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            PlayerLoopStandIn.ChangeActivation(this, () => m_ActiveSelf = value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
                return componentType == typeof(RectTransform) && transform is not RectTransform ? ReplaceWithRectTransform() : transform;
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && GetComponent(req) is null) AddComponent(req);
            var ctor = componentType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            var c = (Component)(ctor != null ? ctor.Invoke(new object[] { NewPointer() }) : Activator.CreateInstance(componentType, true));
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb) PlayerLoopStandIn.Register(mb, activeInHierarchy);
            return c;
        }

        private RectTransform ReplaceWithRectTransform()
        {
            var old = transform;
            var rt = new RectTransform { m_GameObject = this, m_Parent = old.m_Parent, m_Children = old.m_Children,
                localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            var siblings = old.Siblings;
            siblings[siblings.IndexOf(old)] = rt;
            foreach (var ch in rt.m_Children) ch.m_Parent = rt;
            m_Components[0] = rt;
            old.m_Destroyed = true;
            return rt;
        }

        public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) l.Add(t); return l.ToArray(); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var a = GetComponentsInChildren<T>(includeInactive); return a.Length > 0 ? a[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
            static void Collect(GameObject g, bool inc, List<T> l)
            {
                if (g.m_Destroyed || (!inc && !g.activeInHierarchy)) return;
                foreach (var c in g.m_Components) if (c is T t && !c.m_Destroyed) l.Add(t);
                foreach (var ch in g.transform.m_Children.ToArray()) Collect(ch.m_GameObject, inc, l);
            }
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t is not null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy) { var c = t.m_GameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        internal static void CollectObjects<T>(GameObject g, bool inc, List<T> l)
        {
            if (g.m_Destroyed || (!inc && !g.activeInHierarchy)) return;
            if (g is T t) l.Add(t);
            foreach (var ch in g.transform.m_Children.ToArray()) CollectObjects(ch.m_GameObject, inc, l);
        }

        public static GameObject Find(string name)
        {
            var all = new List<GameObject>();
            foreach (var r in PlayerLoopStandIn.s_Roots.ToArray()) CollectObjects(r.m_GameObject, false, all);
            // Matches the name alone, so a hierarchy path containing '/' finds nothing, while
            // Unity's GameObject.Find walks such a path.
            return all.Find(g => g.m_Name == name);
        }

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = (GameObject)src.CloneRaw();
            go.m_Components = new List<Component>();
            go.m_DontDestroy = false;
            map[src] = go;
            foreach (var c in src.m_Components)
            {
                if (c.m_Destroyed) continue;
                var cc = (Component)c.CloneRaw();
                cc.m_GameObject = go;
                cc.ResetForClone();
                go.m_Components.Add(cc);
                map[c] = cc;
            }
            var t = go.transform;
            t.m_Parent = null;
            t.m_Children = new List<Transform>();
            foreach (var ch in src.transform.m_Children)
            {
                if (ch.m_GameObject.m_Destroyed) continue;
                var cg = CloneTree(ch.m_GameObject, map);
                cg.transform.m_Parent = t;
                t.m_Children.Add(cg.transform);
            }
            return go;
        }
    }

    public partial class Component : Object
    {
        internal GameObject m_GameObject;
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public override string name { get => m_GameObject?.name ?? m_Name; set { if (m_GameObject is not null) m_GameObject.name = value; } }
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string t) => m_GameObject.CompareTag(t);
        internal virtual void ResetForClone() { }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal List<Transform> m_Children = new();
        public Transform() { }
        public Transform(IntPtr pointer) : base(pointer) { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => m_Parent is null ? localScale : Vector3.Scale(m_Parent.lossyScale, localScale);
        // World position ignores rotation: the stand-in renders nothing that would need it.
        public Vector3 position
        {
            get => m_Parent is null ? localPosition : m_Parent.position + Vector3.Scale(m_Parent.lossyScale, localPosition);
            set
            {
                if (m_Parent is null) { localPosition = value; return; }
                var s = m_Parent.lossyScale; var d = value - m_Parent.position;
                localPosition = new Vector3(s.x != 0 ? d.x / s.x : 0, s.y != 0 ? d.y / s.y : 0, s.z != 0 ? d.z / s.z : 0);
            }
        }

        internal List<Transform> Siblings => m_Parent is not null ? m_Parent.m_Children : PlayerLoopStandIn.s_Roots;
        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_Parent is not null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (IsNull(p)) p = null;
            if (ReferenceEquals(p, m_Parent)) return;
            for (var a = p; a is not null; a = a.m_Parent)
                if (ReferenceEquals(a, this)) throw new InvalidOperationException("Cannot parent a transform under itself.");
            var world = position;
            PlayerLoopStandIn.ChangeActivation(m_GameObject, () =>
            {
                Siblings.Remove(this);
                m_Parent = p;
                Siblings.Add(this);
            });
            // Only the world position is kept, while Unity also keeps world rotation and scale
            // when worldPositionStays is true.
            if (worldPositionStays) position = world;
        }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var ch in t.m_Children) if (ch.m_GameObject.m_Name == part && !ch.m_Destroyed) { next = ch; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }
        public int GetSiblingIndex() => Siblings.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            var s = Siblings; s.Remove(this);
            s.Insert(Math.Clamp(index, 0, s.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) { for (var t = this; t is not null; t = t.m_Parent) if (ReferenceEquals(t, p)) return true; return false; }
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }

    public partial class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public RectTransform() { }
        public RectTransform(IntPtr pointer) : base(pointer) { }
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var o = value - offsetMin; sizeDelta -= o; anchoredPosition += Vector2.Scale(o, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var o = value - offsetMax; sizeDelta += o; anchoredPosition += Vector2.Scale(o, pivot); }
        }
        /// <summary>
        /// Size comes from sizeDelta alone, here and in SetSizeWithCurrentAnchors. Unity adds the
        /// parent's size times anchorMax minus anchorMin, so the two agree only while the anchors
        /// are equal.
        /// </summary>
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && m_GameObject is not null && m_GameObject.activeInHierarchy)
                    PlayerLoopStandIn.Send(mb, value ? PlayerLoopStandIn.Msg.OnEnable : PlayerLoopStandIn.Msg.OnDisable);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject is not null && m_GameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started;
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
        internal override void ResetForClone() { m_Awoken = m_Started = false; }
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoopStandIn.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.m_Done = true; }
        /// <summary>
        /// Stops a matching routine whichever behaviour started it, while Unity's StopCoroutine
        /// acts only on coroutines started by this behaviour.
        /// </summary>
        public void StopCoroutine(IEnumerator routine) => PlayerLoopStandIn.s_Coroutines.ForEach(c => { if (c.m_Routine == routine) c.m_Done = true; });
        public void StopAllCoroutines() => PlayerLoopStandIn.s_Coroutines.ForEach(c => { if (ReferenceEquals(c.m_Owner, this)) c.m_Done = true; });
    }

    public partial class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr pointer) : base(pointer) { }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            return (ScriptableObject)(ctor != null ? ctor.Invoke(new object[] { NewPointer() }) : Activator.CreateInstance(type, true));
        }
    }
}
