// Stand-in for the game's Steam layer (namespace Steamworks, the game's copy of the Steamworks
// wrapper): Steam start-up through steam_api64's SteamAPI_Init, the callback dispatcher with the
// game's registered callbacks and call results pumped by manual dispatch every frame, and
// achievements, so the mod's code runs without the game. The native library is the C stand-in in
// stubs/steam_api64; without it Steam start-up fails, is logged, and the game goes on without Steam.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Core;
using CallbackList = Il2CppSystem.Collections.Generic.List<Steamworks.Callback>;
using CallResultList = Il2CppSystem.Collections.Generic.List<Steamworks.CallResult>;

namespace Steamworks
{
    internal static class NativeMethods
    {
        private const string Dll = "steam_api64";
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public static extern bool SteamAPI_Init();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void SteamAPI_ManualDispatch_Init();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SteamAPI_GetHSteamPipe();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void SteamAPI_ManualDispatch_RunFrame(int pipe);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public static extern bool SteamAPI_ManualDispatch_GetNextCallback(int pipe, IntPtr msg);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void SteamAPI_ManualDispatch_FreeLastCallback(int pipe);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SteamAPI_ManualDispatch_GetAPICallResult(int pipe, ulong call, IntPtr buf, int size, int expected, [MarshalAs(UnmanagedType.I1)] out bool failed);
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct CallbackMsg_t { public int m_hSteamUser; public int m_iCallback; public IntPtr m_pubParam; public int m_cubParam; }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct SteamAPICallCompleted_t { public ulong m_hAsyncCall; public int m_iCallback; public uint m_cubParam; }

    public static class SteamAPI
    {
        public static bool Initialized { get; private set; }

        public static bool Init()
        {
            // A missing or unloadable steam_api64 is caught here and makes Init return false.
            // Steamworks.NET's SteamAPI.Init lets a DllNotFoundException reach its caller.
            try
            {
                Initialized = NativeMethods.SteamAPI_Init();
                if (Initialized) NativeMethods.SteamAPI_ManualDispatch_Init();
                GameLog.Line(Initialized ? "Steam started" : "Steam start-up failed: SteamAPI_Init returned false");
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is BadImageFormatException)
            {
                Initialized = false;
                GameLog.Line($"Steam start-up failed ({e.GetType().Name}: {e.Message}); continuing without Steam");
            }
            return Initialized;
        }
    }

    // A registered handler for one native callback id.
    public class Callback : Il2CppSystem.Object
    {
        public int m_iCallback;
        private readonly Action<IntPtr> m_Func;
        public Callback(int callbackId, Action<IntPtr> func) { m_iCallback = callbackId; m_Func = func; }

        public static Callback Create(int callbackId, Action<IntPtr> func)
        {
            var cb = new Callback(callbackId, func);
            CallbackDispatcher.Register(cb);
            return cb;
        }

        public void OnRunCallback(IntPtr pvParam) => m_Func?.Invoke(pvParam);
    }

    // A handler for the result of one asynchronous Steam call.
    public class CallResult : Il2CppSystem.Object
    {
        public ulong m_hAPICall;
        private readonly Action<IntPtr, bool> m_Func;
        public CallResult(Action<IntPtr, bool> func) { m_Func = func; }

        public void Set(ulong hAPICall)
        {
            // Unlike Steamworks.NET's CallResult.Set, this does not unregister the handle set
            // before. That handle stays in the dispatcher's lists; OnRunCallResult then ignores
            // its result because the handles no longer match.
            m_hAPICall = hAPICall;
            if (hAPICall != 0) CallbackDispatcher.Register(this);
        }

        public void OnRunCallResult(IntPtr pvParam, bool bFailed, ulong hSteamAPICall)
        {
            if (hSteamAPICall != m_hAPICall || m_hAPICall == 0) return;
            m_hAPICall = 0;
            CallbackDispatcher.Unregister(this, hSteamAPICall);
            m_Func?.Invoke(pvParam, bFailed);
        }
    }

    public static class CallbackDispatcher
    {
        public static Il2CppSystem.Collections.Generic.Dictionary<int, CallbackList> m_registeredCallbacks = new();
        public static Il2CppSystem.Collections.Generic.Dictionary<ulong, CallResultList> m_registeredCallResults = new();
        private static IntPtr s_MsgBuffer;

        public static void Register(Callback cb)
        {
            if (!m_registeredCallbacks.TryGetValue(cb.m_iCallback, out var list)) m_registeredCallbacks[cb.m_iCallback] = list = new CallbackList();
            if (!list.Contains(cb)) list.Add(cb);
        }

        public static void Register(CallResult cr)
        {
            if (!m_registeredCallResults.TryGetValue(cr.m_hAPICall, out var list)) m_registeredCallResults[cr.m_hAPICall] = list = new CallResultList();
            if (!list.Contains(cr)) list.Add(cr);
        }

        // Replaces the list rather than editing it, so a dispatch loop over the old list is unaffected.
        public static void Unregister(CallResult cr, ulong hAPICall)
        {
            if (!m_registeredCallResults.TryGetValue(hAPICall, out var list)) return;
            var rest = new CallResultList();
            foreach (var c in list) if (c != cr) rest.Add(c);
            if (rest.Count == 0) m_registeredCallResults.Remove(hAPICall);
            else m_registeredCallResults[hAPICall] = rest;
        }

        // The game calls this every frame: drain the manual-dispatch queue to the registered handlers.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RunFrame(bool isGameServer)
        {
            // A game-server call dispatches nothing here. Steamworks.NET's RunFrame(true) pumps
            // the game server's own pipe instead.
            if (isGameServer || !SteamAPI.Initialized) return; // the game runs no game server
            int pipe = NativeMethods.SteamAPI_GetHSteamPipe();
            if (pipe == 0) return;
            if (s_MsgBuffer == IntPtr.Zero) s_MsgBuffer = Marshal.AllocHGlobal(Marshal.SizeOf<CallbackMsg_t>());
            NativeMethods.SteamAPI_ManualDispatch_RunFrame(pipe);
            while (NativeMethods.SteamAPI_ManualDispatch_GetNextCallback(pipe, s_MsgBuffer))
            {
                try
                {
                    var msg = Marshal.PtrToStructure<CallbackMsg_t>(s_MsgBuffer);
                    if (msg.m_iCallback == 703) RunCallResults(pipe, Marshal.PtrToStructure<SteamAPICallCompleted_t>(msg.m_pubParam));
                    else if (m_registeredCallbacks.TryGetValue(msg.m_iCallback, out var list))
                        foreach (var cb in list.ToArray()) cb?.OnRunCallback(msg.m_pubParam);
                }
                catch (Exception e) { GameLog.Line($"Steam callback error: {e.Message}"); }
                finally { NativeMethods.SteamAPI_ManualDispatch_FreeLastCallback(pipe); }
            }
        }

        private static void RunCallResults(int pipe, SteamAPICallCompleted_t done)
        {
            if (!m_registeredCallResults.TryGetValue(done.m_hAsyncCall, out var list)) return;
            IntPtr buf = Marshal.AllocHGlobal((int)Math.Max(1u, done.m_cubParam));
            try
            {
                if (NativeMethods.SteamAPI_ManualDispatch_GetAPICallResult(pipe, done.m_hAsyncCall, buf, (int)done.m_cubParam, done.m_iCallback, out bool failed))
                    foreach (var cr in list.ToArray()) cr?.OnRunCallResult(buf, failed, done.m_hAsyncCall);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        // The game's own registrations: a friend's lobby invite and lobby member changes.
        internal static void RegisterGameCallbacks()
        {
            if (m_registeredCallbacks.ContainsKey(333)) return;
            Callback.Create(333, p => GameLog.Line($"Steam callback 333 received (join request: lobby {(ulong)Marshal.ReadInt64(p, 0)}, friend {(ulong)Marshal.ReadInt64(p, 8)})"));
            Callback.Create(506, p => GameLog.Line($"Steam callback 506 received (lobby {(ulong)Marshal.ReadInt64(p, 0)}: user {(ulong)Marshal.ReadInt64(p, 8)}, change 0x{Marshal.ReadInt32(p, 24):x})"));
        }
    }

    public static class Steam
    {
        public static readonly System.Collections.Generic.HashSet<string> UnlockedAchievements = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UnlockAchievement(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            UnlockedAchievements.Add(id);
            GameLog.Line($"Achievement unlocked: {id}");
        }
    }
}
