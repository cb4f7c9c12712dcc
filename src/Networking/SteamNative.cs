/*
 * Wraps the flat C exports of the Steam client library for the local user, friends, lobby
 * matchmaking and peer-to-peer packets, and runs Steam's manual callback dispatch. Each public
 * wrapper first fetches an interface pointer and returns a neutral value (0, false, empty or
 * "Unknown") without calling native code when that pointer is zero. Asynchronous calls such as
 * CreateLobby and JoinLobby return a call handle that callers pair with RegisterCallResult, while
 * broadcast events are subscribed with RegisterCallback. Nothing reaches those handlers unless
 * RunClientCallbackFrame pumps the pipe: it sends completed calls to DispatchCallResult and other
 * events to DispatchCallback, which serve both the mod's handlers and the game's
 * Steamworks.CallbackDispatcher registrations from the same message stream.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace _9_Kings_Mod.Networking
{
    public static partial class SteamNative
    {
        /// <summary>
        /// Library name without extension; DllImport resolves the platform-specific file name for
        /// every import below.
        /// </summary>
        private const string SteamDll = "steam_api64";

        /// <summary>
        /// Callback ids compared against m_iCallback of each dispatched message; RegisterCallback
        /// keys its handler lists by these values, and k_iCallback_SteamAPICallCompleted marks a
        /// finished asynchronous call rather than an ordinary event.
        /// </summary>
        public const int k_iCallback_GameLobbyJoinRequested = 333;
        public const int k_iCallback_LobbyEnter = 504;
        public const int k_iCallback_LobbyDataUpdate = 505;
        public const int k_iCallback_LobbyChatUpdate = 506;
        public const int k_iCallback_LobbyCreated = 513;
        public const int k_iCallback_SteamAPICallCompleted = 703;
        public const int k_iCallback_P2PSessionRequest = 1202;
        public const int k_iCallback_P2PSessionConnectFail = 1203;

        /// <summary>
        /// Lobby visibility values passed as eLobbyType to CreateLobby.
        /// </summary>
        public const int k_ELobbyTypePrivate = 0;
        public const int k_ELobbyTypeFriendsOnly = 1;
        public const int k_ELobbyTypePublic = 2;

        /// <summary>
        /// LobbyEnter_t.m_EChatRoomEnterResponse holds this value when entering the lobby
        /// succeeded.
        /// </summary>
        public const uint k_EChatRoomEnterResponseSuccess = 1;
        /// <summary>
        /// Bit flags combined in LobbyChatUpdate_t.m_rgfChatMemberStateChange; test them with a
        /// mask, e.g. a value of 0x0006 has both Left (0x0002) and Disconnected (0x0004) set.
        /// </summary>
        public const uint k_EChatMemberStateChangeEntered = 0x0001;
        public const uint k_EChatMemberStateChangeLeft = 0x0002;
        public const uint k_EChatMemberStateChangeDisconnected = 0x0004;
        public const uint k_EChatMemberStateChangeKicked = 0x0008;
        public const uint k_EChatMemberStateChangeBanned = 0x0010;

        /// <summary>
        /// Send types for SendP2PPacket's sendType argument; the wrapper defaults to
        /// k_EP2PSendReliable.
        /// </summary>
        public const int k_EP2PSendUnreliable = 0;
        public const int k_EP2PSendUnreliableNoDelay = 1;
        public const int k_EP2PSendReliable = 2;
        public const int k_EP2PSendReliableWithBuffering = 3;
        /// <summary>
        /// Default friend filter for GetFriendCount and GetFriendByIndex; pass the same flags to
        /// both so an index below the count refers to the same list.
        /// </summary>
        public const int k_EFriendFlagImmediate = 0x04;

        /// <summary>
        /// Each of these returns an interface pointer of the kind passed as the self argument to
        /// the matching SteamAPI_ISteam* exports below.
        /// </summary>
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr SteamAPI_SteamUser_v023();
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr SteamAPI_SteamFriends_v017();
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr SteamAPI_SteamMatchmaking_v009();
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr SteamAPI_SteamNetworking_v006();
        /// <summary>
        /// Pipe handle and manual-dispatch exports driven by RunClientCallbackFrame and
        /// DispatchCallResult.
        /// </summary>
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SteamAPI_GetHSteamPipe();
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void SteamAPI_ManualDispatch_RunFrame(int hSteamPipe);
        /// <summary>
        /// I1 marks a one-byte native bool for the return value instead of the default four-byte
        /// BOOL marshaling.
        /// </summary>
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SteamAPI_ManualDispatch_GetNextCallback(int hSteamPipe, IntPtr pCallbackMsg);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void SteamAPI_ManualDispatch_FreeLastCallback(int hSteamPipe);
        /// <summary>
        /// Copies a finished call's result into pCallback, up to cubCallback bytes; pbFailed
        /// reports a failed call separately from the function's own return value.
        /// </summary>
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SteamAPI_ManualDispatch_GetAPICallResult(int hSteamPipe, ulong hSteamAPICall, IntPtr pCallback, int cubCallback, int iCallbackExpected, [MarshalAs(UnmanagedType.I1)] out bool pbFailed);

        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong SteamAPI_ISteamUser_GetSteamID(IntPtr self);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr SteamAPI_ISteamFriends_GetPersonaName(IntPtr self);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr SteamAPI_ISteamFriends_GetFriendPersonaName(IntPtr self, ulong steamIDFriend);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SteamAPI_ISteamFriends_GetFriendCount(IntPtr self, int iFriendFlags);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong SteamAPI_ISteamFriends_GetFriendByIndex(IntPtr self, int iFriend, int iFriendFlags);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SteamAPI_ISteamFriends_GetFriendGamePlayed(IntPtr self, ulong steamIDFriend, out FriendGameInfo_t pFriendGameInfo);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void SteamAPI_ISteamFriends_ActivateGameOverlayInviteDialog(IntPtr self, ulong steamIDLobby);

        /// <summary>
        /// CreateLobby and JoinLobby return an asynchronous call handle, not a lobby id; the lobby
        /// id arrives later in the call result.
        /// </summary>
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong SteamAPI_ISteamMatchmaking_CreateLobby(IntPtr self, int eLobbyType, int cMaxMembers);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong SteamAPI_ISteamMatchmaking_JoinLobby(IntPtr self, ulong steamIDLobby);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void SteamAPI_ISteamMatchmaking_LeaveLobby(IntPtr self, ulong steamIDLobby);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SteamAPI_ISteamMatchmaking_InviteUserToLobby(IntPtr self, ulong steamIDLobby, ulong steamIDInvitee);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SteamAPI_ISteamMatchmaking_GetNumLobbyMembers(IntPtr self, ulong steamIDLobby);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex(IntPtr self, ulong steamIDLobby, int iMember);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong SteamAPI_ISteamMatchmaking_GetLobbyOwner(IntPtr self, ulong steamIDLobby);
        /// <summary>
        /// Keys and values are marshalled as UTF-8 strings to match the native char pointers.
        /// </summary>
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SteamAPI_ISteamMatchmaking_SetLobbyData(IntPtr self, ulong steamIDLobby, [MarshalAs(UnmanagedType.LPUTF8Str)] string pchKey, [MarshalAs(UnmanagedType.LPUTF8Str)] string pchValue);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr SteamAPI_ISteamMatchmaking_GetLobbyData(IntPtr self, ulong steamIDLobby, [MarshalAs(UnmanagedType.LPUTF8Str)] string pchKey);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SteamAPI_ISteamMatchmaking_SetLobbyJoinable(IntPtr self, ulong steamIDLobby, [MarshalAs(UnmanagedType.I1)] bool bLobbyJoinable);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SteamAPI_ISteamMatchmaking_RequestLobbyData(IntPtr self, ulong steamIDLobby);

        /// <summary>
        /// The byte array is passed as a pointer to its first element, and cubData bytes from it
        /// are sent.
        /// </summary>
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SteamAPI_ISteamNetworking_SendP2PPacket(IntPtr self, ulong steamIDRemote, byte[] pubData, uint cubData, int eP2PSendType, int nChannel);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SteamAPI_ISteamNetworking_IsP2PPacketAvailable(IntPtr self, out uint pcubMsgSize, int nChannel);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SteamAPI_ISteamNetworking_ReadP2PPacket(IntPtr self, byte[] pubDest, uint cubDest, out uint pcubMsgSize, out ulong psteamIDRemote, int nChannel);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SteamAPI_ISteamNetworking_AcceptP2PSessionWithUser(IntPtr self, ulong steamIDRemote);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SteamAPI_ISteamNetworking_CloseP2PSessionWithUser(IntPtr self, ulong steamIDRemote);
        [DllImport(SteamDll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SteamAPI_ISteamNetworking_AllowP2PPacketRelay(IntPtr self, [MarshalAs(UnmanagedType.I1)] bool bAllow);

        /// <summary>
        /// Turns a native UTF-8 char pointer into a string and never returns null: a zero pointer
        /// and a null conversion both give an empty string.
        /// </summary>
        private static string PtrToUtf8String(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
                return string.Empty;

            return Marshal.PtrToStringUTF8(ptr) ?? string.Empty;
        }

        /// <summary>
        /// Returns 0 when the user interface pointer is unavailable, so 0 doubles as "no id".
        /// </summary>
        public static ulong GetLocalSteamId()
        {
            IntPtr self = GetSteamUserPtr();
            return self == IntPtr.Zero ? 0UL : SteamAPI_ISteamUser_GetSteamID(self);
        }

        /// <summary>
        /// "Unknown" appears only when the friends interface is missing; a name pointer that comes
        /// back zero gives an empty string instead.
        /// </summary>
        public static string GetLocalPersonaName()
        {
            IntPtr self = GetSteamFriendsPtr();
            return self == IntPtr.Zero ? "Unknown" : PtrToUtf8String(SteamAPI_ISteamFriends_GetPersonaName(self));
        }

        public static string GetFriendPersonaName(ulong steamId)
        {
            // A steamId of 0 short-circuits to "Unknown" without asking Steam.
            IntPtr self = GetSteamFriendsPtr();
            return self == IntPtr.Zero || steamId == 0
                ? "Unknown"
                : PtrToUtf8String(SteamAPI_ISteamFriends_GetFriendPersonaName(self, steamId));
        }

        public static int GetFriendCount(int flags = k_EFriendFlagImmediate)
        {
            IntPtr self = GetSteamFriendsPtr();
            return self == IntPtr.Zero ? 0 : SteamAPI_ISteamFriends_GetFriendCount(self, flags);
        }

        public static ulong GetFriendByIndex(int index, int flags = k_EFriendFlagImmediate)
        {
            IntPtr self = GetSteamFriendsPtr();
            return self == IntPtr.Zero ? 0UL : SteamAPI_ISteamFriends_GetFriendByIndex(self, index, flags);
        }

        /// <summary>
        /// When the interface is missing, info is set to default so the out parameter is always
        /// assigned, and false is returned.
        /// </summary>
        public static bool GetFriendGamePlayed(ulong friendSteamId, out FriendGameInfo_t info)
        {
            IntPtr self = GetSteamFriendsPtr();
            if (self == IntPtr.Zero)
            {
                info = default;
                return false;
            }

            return SteamAPI_ISteamFriends_GetFriendGamePlayed(self, friendSteamId, out info);
        }

        /// <summary>
        /// The ulong result is a call handle; 0 means no call was started, which RegisterCallResult
        /// reports to its handler at once as failed.
        /// </summary>
        public static ulong CreateLobby(int lobbyType, int maxMembers)
        {
            IntPtr self = GetSteamMatchmakingPtr();
            return self == IntPtr.Zero ? 0UL : SteamAPI_ISteamMatchmaking_CreateLobby(self, lobbyType, maxMembers);
        }

        public static ulong JoinLobby(ulong lobbyId)
        {
            IntPtr self = GetSteamMatchmakingPtr();
            return self == IntPtr.Zero ? 0UL : SteamAPI_ISteamMatchmaking_JoinLobby(self, lobbyId);
        }

        /// <summary>
        /// These lobby queries treat lobby id 0 like a missing interface and return 0 without a
        /// native call.
        /// </summary>
        public static int GetNumLobbyMembers(ulong lobbyId)
        {
            IntPtr self = GetSteamMatchmakingPtr();
            return self == IntPtr.Zero || lobbyId == 0 ? 0 : SteamAPI_ISteamMatchmaking_GetNumLobbyMembers(self, lobbyId);
        }

        public static ulong GetLobbyMemberByIndex(ulong lobbyId, int index)
        {
            IntPtr self = GetSteamMatchmakingPtr();
            return self == IntPtr.Zero || lobbyId == 0
                ? 0UL
                : SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex(self, lobbyId, index);
        }

        public static ulong GetLobbyOwner(ulong lobbyId)
        {
            IntPtr self = GetSteamMatchmakingPtr();
            return self == IntPtr.Zero || lobbyId == 0 ? 0UL : SteamAPI_ISteamMatchmaking_GetLobbyOwner(self, lobbyId);
        }

        /// <summary>
        /// Returns empty for a missing interface or lobby 0; otherwise the native pointer goes
        /// through PtrToUtf8String, so the result is never null.
        /// </summary>
        public static string GetLobbyData(ulong lobbyId, string key)
        {
            IntPtr self = GetSteamMatchmakingPtr();
            return self == IntPtr.Zero || lobbyId == 0
                ? string.Empty
                : PtrToUtf8String(SteamAPI_ISteamMatchmaking_GetLobbyData(self, lobbyId, key));
        }

        /// <summary>
        /// Refuses without a native call when the interface is missing, the peer id is 0, data is
        /// null or length is not positive; otherwise length is cast to uint and must not exceed
        /// data.Length, since only the byte count reaches Steam.
        /// </summary>
        public static bool SendP2PPacket(ulong remoteSteamId, byte[] data, int length, int sendType = k_EP2PSendReliable, int channel = 0)
        {
            IntPtr self = GetSteamNetworkingPtr();
            if (self == IntPtr.Zero || remoteSteamId == 0 || data == null || length <= 0)
                return false;

            return SteamAPI_ISteamNetworking_SendP2PPacket(self, remoteSteamId, data, (uint)length, sendType, channel);
        }

        /// <summary>
        /// Typical use: call this to learn msgSize, allocate at least that many bytes, then pass
        /// the array to ReadP2PPacket on the same channel.
        /// </summary>
        public static bool IsP2PPacketAvailable(out uint msgSize, int channel = 0)
        {
            IntPtr self = GetSteamNetworkingPtr();
            if (self == IntPtr.Zero)
            {
                msgSize = 0;
                return false;
            }

            return SteamAPI_ISteamNetworking_IsP2PPacketAvailable(self, out msgSize, channel);
        }

        /// <summary>
        /// dest.Length is passed as the capacity, so the whole array is offered to Steam; bytesRead
        /// says how much of it holds the packet, e.g. a 512-byte array receiving a 40-byte packet
        /// gives bytesRead 40.
        /// </summary>
        public static bool ReadP2PPacket(byte[] dest, out uint bytesRead, out ulong remoteSteamId, int channel = 0)
        {
            IntPtr self = GetSteamNetworkingPtr();
            if (self == IntPtr.Zero || dest == null)
            {
                bytesRead = 0;
                remoteSteamId = 0;
                return false;
            }

            return SteamAPI_ISteamNetworking_ReadP2PPacket(self, dest, (uint)dest.Length, out bytesRead, out remoteSteamId, channel);
        }

        /// <summary>
        /// These structs are read from native memory with Marshal.PtrToStructure, so field order,
        /// types and 8-byte packing must match the native layouts exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct GameLobbyJoinRequested_t
        {
            public ulong m_steamIDLobby;
            public ulong m_steamIDFriend;
        }

        /// <summary>
        /// With Pack 8 the int is followed by four padding bytes so the ulong sits at offset 8,
        /// making a 16-byte struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct LobbyCreated_t
        {
            public int m_eResult;
            public ulong m_ulSteamIDLobby;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct LobbyEnter_t
        {
            public ulong m_ulSteamIDLobby;
            public uint m_rgfChatPermissions;
            /// <summary>
            /// I1 keeps the bool at one byte: the layout is ulong at 0, uint at 8, bool at 12, then
            /// padding so the last uint sits at 16, 24 bytes in all.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool m_bLocked;
            public uint m_EChatRoomEnterResponse;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct LobbyDataUpdate_t
        {
            public ulong m_ulSteamIDLobby;
            public ulong m_ulSteamIDMember;
            public byte m_bSuccess;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct LobbyChatUpdate_t
        {
            public ulong m_ulSteamIDLobby;
            public ulong m_ulSteamIDUserChanged;
            public ulong m_ulSteamIDMakingChange;
            public uint m_rgfChatMemberStateChange;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct P2PSessionRequest_t
        {
            public ulong m_steamIDRemote;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct P2PSessionConnectFail_t
        {
            public ulong m_steamIDRemote;
            public byte m_eP2PSessionError;
        }

        /// <summary>
        /// Layout is ulong at 0, uint at 8, two ushorts at 12 and 14, and the ulong lobby id at 16,
        /// 24 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct FriendGameInfo_t
        {
            public ulong m_gameID;
            public uint m_unGameIP;
            public ushort m_usGamePort;
            public ushort m_usQueryPort;
            public ulong m_steamIDLobby;
        }

        /// <summary>
        /// Filled by GetNextCallback into s_NativeMsgBuffer; m_pubParam points at the event's
        /// struct, whose kind is given by m_iCallback and size by m_cubParam. With 8-byte pointers
        /// it is int, int, pointer at 8 and int at 16, padded to 24 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct NativeCallbackMsg_t
        {
            public int m_hSteamUser;
            public int m_iCallback;
            public IntPtr m_pubParam;
            public int m_cubParam;
        }

        /// <summary>
        /// Payload of a completed-call message: which call finished, the callback id of its result
        /// and the result's size in bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct NativeSteamAPICallCompleted_t
        {
            public ulong m_hAsyncCall;
            public int m_iCallback;
            public uint m_cubParam;
        }

        /// <summary>
        /// Mod handlers per callback id, each wrapped to convert the raw pointer to its struct;
        /// several handlers may share an id and run in registration order.
        /// </summary>
        private static readonly Dictionary<int, List<Action<IntPtr>>> s_Callbacks = new();
        /// <summary>
        /// Pending mod call results keyed by call handle; DispatchCallResult removes an entry when
        /// its completion arrives, so each one runs at most once.
        /// </summary>
        private static readonly Dictionary<ulong, (int CallbackId, int StructSize, Action<IntPtr, bool> Handler)> s_CallResults = new();
        /// <summary>
        /// Single reusable native buffer for NativeCallbackMsg_t, allocated on the first frame and
        /// kept for later frames.
        /// </summary>
        private static IntPtr s_NativeMsgBuffer = IntPtr.Zero;

        /// <summary>
        /// Registrations are not merged: registering the same handler twice makes it run twice per
        /// event.
        /// </summary>
        public static void RegisterCallback<T>(int callbackId, Action<T> handler) where T : struct
        {
            if (!s_Callbacks.TryGetValue(callbackId, out List<Action<IntPtr>> handlers))
            {
                handlers = new List<Action<IntPtr>>();
                s_Callbacks[callbackId] = handlers;
            }

            handlers.Add(ptr =>
            {
                // The struct is copied out of native memory here, so the handler gets a value that
                // stays valid after FreeLastCallback releases the message.
                T value = Marshal.PtrToStructure<T>(ptr);
                handler(value);
            });
        }

        public static void RegisterCallResult<T>(ulong apiCallHandle, int expectedCallbackId, Action<T, bool> handler) where T : struct
        {
            // A zero handle means the call never started; the handler runs synchronously with a
            // default value and failed=true, and nothing is stored.
            if (apiCallHandle == 0)
            {
                handler(default, true);
                return;
            }

            // Registering the same handle again replaces the earlier entry. The wrapper reads the
            // struct only when not failed, so the zero pointer passed on failure is never
            // dereferenced.
            s_CallResults[apiCallHandle] = (expectedCallbackId, Marshal.SizeOf<T>(), (ptr, failed) => handler(failed ? default : Marshal.PtrToStructure<T>(ptr), failed));
        }

        internal static void RunClientCallbackFrame()
        {
            // Returns without dispatching anything while the pipe handle is 0.
            int hSteamPipe = SteamAPI_GetHSteamPipe();
            if (hSteamPipe == 0)
                return;

            if (s_NativeMsgBuffer == IntPtr.Zero)
                s_NativeMsgBuffer = Marshal.AllocHGlobal(Marshal.SizeOf<NativeCallbackMsg_t>());

            // RunFrame runs before messages are drained; the loop then takes messages until
            // GetNextCallback reports none left.
            SteamAPI_ManualDispatch_RunFrame(hSteamPipe);
            while (SteamAPI_ManualDispatch_GetNextCallback(hSteamPipe, s_NativeMsgBuffer))
            {
                try
                {
                    NativeCallbackMsg_t msg = Marshal.PtrToStructure<NativeCallbackMsg_t>(s_NativeMsgBuffer);
                    // A completed asynchronous call carries no event data of its own; its result
                    // has to be fetched by handle, so it goes to DispatchCallResult instead of the
                    // event handlers.
                    if (msg.m_iCallback == k_iCallback_SteamAPICallCompleted)
                    {
                        NativeSteamAPICallCompleted_t completed = Marshal.PtrToStructure<NativeSteamAPICallCompleted_t>(msg.m_pubParam);
                        DispatchCallResult(hSteamPipe, completed);
                    }
                    else
                    {
                        DispatchCallback(msg);
                    }
                }
                catch (Exception ex)
                {
                    // An exception while reading or dispatching one message is logged, and the
                    // loop continues with the next message.
                    Plugin.Log?.LogError($"[SteamNative] Error dispatching Steam callback: {ex}");
                }
                finally
                {
                    // Each fetched message is released before the next GetNextCallback, even when
                    // dispatch threw, as manual dispatch requires.
                    SteamAPI_ManualDispatch_FreeLastCallback(hSteamPipe);
                }
            }
        }

        /// <summary>
        /// Mod handlers run first, then the game's registered Steamworks.Callback objects for the
        /// same id; each call is guarded so one failing handler does not stop the rest.
        /// </summary>
        private static void DispatchCallback(NativeCallbackMsg_t msg)
        {
            if (s_Callbacks.TryGetValue(msg.m_iCallback, out List<Action<IntPtr>> handlers))
            {
                for (int i = 0; i < handlers.Count; i++)
                {
                    try
                    {
                        handlers[i](msg.m_pubParam);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log?.LogError($"[SteamNative] Mod callback {msg.m_iCallback} failed: {ex}");
                    }
                }
            }

            // The game's registry may be null or lack the id, and null list entries are skipped.
            if (Steamworks.CallbackDispatcher.m_registeredCallbacks != null &&
                Steamworks.CallbackDispatcher.m_registeredCallbacks.TryGetValue(msg.m_iCallback, out Il2CppSystem.Collections.Generic.List<Steamworks.Callback> callbacks) &&
                callbacks != null)
            {
                for (int i = 0; i < callbacks.Count; i++)
                {
                    try
                    {
                        callbacks[i]?.OnRunCallback(msg.m_pubParam);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log?.LogError($"[SteamNative] Game callback {msg.m_iCallback} failed: {ex}");
                    }
                }
            }
        }

        private static void DispatchCallResult(int hSteamPipe, NativeSteamAPICallCompleted_t completed)
        {
            // A call registered by the mod is served only to the mod: after its handler runs, the
            // method returns without consulting the game's call results.
            if (s_CallResults.TryGetValue(completed.m_hAsyncCall, out (int CallbackId, int StructSize, Action<IntPtr, bool> Handler) callResult))
            {
                // The entry is removed before the fetch, so it is gone whether the fetch or the
                // handler succeeds or not.
                s_CallResults.Remove(completed.m_hAsyncCall);
                // The buffer covers whichever is larger, the mod's struct or Steam's reported
                // size; e.g. a 16-byte LobbyCreated_t with m_cubParam 16 allocates 16, while a
                // reported size of 24 would allocate 24.
                int allocationSize = Math.Max(callResult.StructSize, (int)completed.m_cubParam);
                IntPtr buffer = Marshal.AllocHGlobal(allocationSize);
                try
                {
                    // If the fetch fails, the handler gets a zero pointer and failed=true;
                    // otherwise failed comes from Steam's own flag.
                    bool succeeded = SteamAPI_ManualDispatch_GetAPICallResult(hSteamPipe, completed.m_hAsyncCall, buffer, allocationSize, completed.m_iCallback, out bool failed);
                    callResult.Handler(succeeded ? buffer : IntPtr.Zero, !succeeded || failed);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogError($"[SteamNative] Mod CallResult {completed.m_iCallback} failed: {ex}");
                }
                finally
                {
                    // The buffer is freed right after the handler returns, so handlers must not
                    // keep the pointer; the wrapper from RegisterCallResult has already copied the
                    // struct.
                    Marshal.FreeHGlobal(buffer);
                }
                return;
            }

            // Calls not registered by the mod go to the game's Steamworks.CallResult objects for
            // that handle, with a buffer sized exactly to m_cubParam.
            if (Steamworks.CallbackDispatcher.m_registeredCallResults != null &&
                Steamworks.CallbackDispatcher.m_registeredCallResults.TryGetValue(completed.m_hAsyncCall, out Il2CppSystem.Collections.Generic.List<Steamworks.CallResult> callResults) &&
                callResults != null)
            {
                IntPtr buffer = Marshal.AllocHGlobal((int)completed.m_cubParam);
                try
                {
                    // Game call results are invoked only when the fetch succeeded; otherwise none
                    // of them is called here, and their registry entries are left as they are.
                    if (SteamAPI_ManualDispatch_GetAPICallResult(hSteamPipe, completed.m_hAsyncCall, buffer, (int)completed.m_cubParam, completed.m_iCallback, out bool failed))
                    {
                        for (int i = 0; i < callResults.Count; i++)
                        {
                            try
                            {
                                callResults[i]?.OnRunCallResult(buffer, failed, completed.m_hAsyncCall);
                            }
                            catch (Exception ex)
                            {
                                Plugin.Log?.LogError($"[SteamNative] Game CallResult {completed.m_iCallback} failed: {ex}");
                            }
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
    }
}
