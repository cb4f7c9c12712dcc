/*
 * Chooses the PvP transport the rest of the code talks to: an explicitly set override, or the
 * Steam manager's instance when none is set. Subscribers are notified whenever that choice
 * changes.
 */
using System;
using BepInEx.Logging;

namespace _9_Kings_Mod.Networking
{
    /// <summary>
    /// Central singleton host that holds the active <see cref="IPvPTransport"/>.
    /// </summary>
    public static class PvPTransportHost
    {
        private static IPvPTransport? _override;
        public static IPvPTransport Active => _override ?? SteamPvPManager.Instance;
        public static bool IsOverridden => _override != null;

        public static event Action<IPvPTransport>? OnActiveTransportChanged;

        public static void SetOverride(IPvPTransport transport)
        {
            // Setting the same instance again raises no event. Passing null while an override
            // exists clears it and announces the Steam transport.
            if (ReferenceEquals(_override, transport)) return;
            _override = transport;
            Plugin.Log?.LogInfo($"[PvPTransportHost] Active transport -> {Active.TransportName}");
            OnActiveTransportChanged?.Invoke(Active);
        }

        public static void ClearOverride()
        {
            if (_override == null) return;
            _override = null;
            Plugin.Log?.LogInfo($"[PvPTransportHost] Active transport restored -> {Active.TransportName}");
            OnActiveTransportChanged?.Invoke(Active);
        }
    }
}
