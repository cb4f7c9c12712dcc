// Stand-in for BepInEx (the plug-in loader, IL2CPP edition): the plug-in attribute, BasePlugin and
// the logging API, so the mod loads and logs without BepInEx. Log lines go to stdout.
using System;
using System.Reflection;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public partial class ManualLogSource
    {
        private static readonly object s_Lock = new object();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        // Raised for every line before it is written (the runner or tests may listen).
        public static event Action<ManualLogSource, LogLevel, string> LogWritten;

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "null";
            LogWritten?.Invoke(this, level, text);
            lock (s_Lock)
            {
                Console.Out.WriteLine($"[{level}:{SourceName}] {text}");
                Console.Out.Flush();
            }
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    // The real namespace holds the interpolated-string handlers for the log calls; the mod only
    // imports it, and plain string logging is used here.
    public partial class BepInExLogInterpolatedStringHandler
    {
        public override string ToString() => string.Empty;
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract partial class BasePlugin
    {
        public ManualLogSource Log { get; }

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta?.Name ?? GetType().Name);
        }

        public abstract void Load();
        public virtual bool Unload() => false;

        // Creates a GameObject that holds the component and survives scene loads.
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            var go = new UnityEngine.GameObject(typeof(T).FullName);
            go.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            return (T)(object)go.AddComponent(typeof(T));
        }
    }
}
