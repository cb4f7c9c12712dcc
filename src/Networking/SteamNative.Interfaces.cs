/*
 * Each public wrapper fetches its Steam interface pointer afresh on every call. It makes the
 * native call only when that pointer is non-zero and any lobby or user id is non-zero; otherwise
 * it does nothing or returns false, so callers may use these wrappers before Steam starts.
 */
using System;

namespace _9_Kings_Mod.Networking
{
    public static partial class SteamNative
    {
        /// <summary>
        /// Zero until Steam has started; every wrapper then returns its default without a native
        /// call.
        /// </summary>
        private static IntPtr GetSteamUserPtr() => SteamAPI_SteamUser_v023();
        private static IntPtr GetSteamFriendsPtr() => SteamAPI_SteamFriends_v017();
        private static IntPtr GetSteamMatchmakingPtr() => SteamAPI_SteamMatchmaking_v009();
        private static IntPtr GetSteamNetworkingPtr() => SteamAPI_SteamNetworking_v006();

        /// <summary>
        /// Ready once all four interfaces the mod uses are available.
        /// </summary>
        public static bool IsSteamReady =>
            GetSteamUserPtr() != IntPtr.Zero &&
            GetSteamFriendsPtr() != IntPtr.Zero &&
            GetSteamMatchmakingPtr() != IntPtr.Zero &&
            GetSteamNetworkingPtr() != IntPtr.Zero;

        /// <summary>
        /// Takes no id because relay is a setting for the whole networking interface: it lets P2P
        /// traffic go through Steam's relay servers when a direct connection can't be made.
        /// </summary>
        public static bool AllowP2PPacketRelay(bool allow)
        {
            IntPtr self = GetSteamNetworkingPtr();
            // The order of the && matters: the native function is reached only after the pointer
            // check, so it never receives a zero interface pointer.
            return self != IntPtr.Zero && SteamAPI_ISteamNetworking_AllowP2PPacketRelay(self, allow);
        }

        public static void OpenInviteOverlay(ulong lobbyId)
        {
            IntPtr self = GetSteamFriendsPtr();
            if (self != IntPtr.Zero && lobbyId != 0)
                SteamAPI_ISteamFriends_ActivateGameOverlayInviteDialog(self, lobbyId);
        }

        public static void LeaveLobby(ulong lobbyId)
        {
            IntPtr self = GetSteamMatchmakingPtr();
            if (self != IntPtr.Zero && lobbyId != 0)
                SteamAPI_ISteamMatchmaking_LeaveLobby(self, lobbyId);
        }

        public static bool CloseP2PSessionWithUser(ulong remoteSteamId)
        {
            IntPtr self = GetSteamNetworkingPtr();
            // False means either that the call was skipped or that Steam returned false, and
            // callers can't tell the two apart.
            return self != IntPtr.Zero && remoteSteamId != 0 && SteamAPI_ISteamNetworking_CloseP2PSessionWithUser(self, remoteSteamId);
        }

        public static bool AcceptP2PSessionWithUser(ulong remoteSteamId)
        {
            IntPtr self = GetSteamNetworkingPtr();
            return self != IntPtr.Zero && remoteSteamId != 0 && SteamAPI_ISteamNetworking_AcceptP2PSessionWithUser(self, remoteSteamId);
        }

        public static bool SetLobbyData(ulong lobbyId, string key, string value)
        {
            IntPtr self = GetSteamMatchmakingPtr();
            // A null value is sent as an empty string, while the key is passed through unchanged.
            return self != IntPtr.Zero && lobbyId != 0 && SteamAPI_ISteamMatchmaking_SetLobbyData(self, lobbyId, key, value ?? string.Empty);
        }

        public static bool SetLobbyJoinable(ulong lobbyId, bool joinable)
        {
            IntPtr self = GetSteamMatchmakingPtr();
            return self != IntPtr.Zero && lobbyId != 0 && SteamAPI_ISteamMatchmaking_SetLobbyJoinable(self, lobbyId, joinable);
        }
    }
}
