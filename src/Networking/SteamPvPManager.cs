/*
 * Runs a two-player Steam lobby and P2P link for a PvP mode, as a singleton implementing
 * IPvPTransport. Initialize registers the Steam callbacks once, and Update must then be called
 * every frame: it records the local Steam identity, drains and reassembles incoming frames, prunes
 * stale partial packets and enforces the handshake timeout. HostLobby or JoinLobby start
 * asynchronous Steam calls whose results arrive in OnLobbyCreated or OnLobbyEntered.
 * RefreshLobbyMembers and SetOpponent then pick the other member, mark the state Connected and
 * send a handshake plus a ping. Until the opponent's handshake matches the expected GUID and
 * version, HandleCompletedPacket passes only control packets. On a mismatch or timeout the host
 * drops the opponent and a guest leaves the lobby.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace _9_Kings_Mod.Networking
{
    /// <summary>
    /// Snapshot of one friend seen in a Steam lobby, built by RefreshFriendLobbies; ModVersion
    /// holds the lobby's version metadata, or is empty when Steam returns none.
    /// </summary>
    public sealed class FriendLobbyInfo
    {
        public ulong FriendSteamId { get; init; }
        public string FriendName { get; init; } = string.Empty;
        public ulong LobbyId { get; init; }
        public string ModVersion { get; init; } = string.Empty;
    }

    public sealed class SteamPvPManager : IPvPTransport
    {
        /// <summary>
        /// The constructor is private, so every caller shares this one connection, its sequence
        /// counter and its log.
        /// </summary>
        public static SteamPvPManager Instance { get; } = new();

        /// <summary>
        /// All frames are sent and polled on this single P2P channel.
        /// </summary>
        private const int P2PChannel = 0;
        /// <summary>
        /// Lobby metadata keys are written by the host in OnLobbyCreated and read by joiners in
        /// VerifyJoinedLobbyMetadata; a lobby counts as this mode only when its tag equals
        /// LobbyTagValue.
        /// </summary>
        private const string LobbyTagKey = "ninekings_pvp";
        private const string LobbyTagValue = "1";
        private const string LobbyModGuidKey = "mod_guid";
        private const string LobbyVersionKey = "mod_version";
        private const string LobbyHostNameKey = "host_name";
        /// <summary>
        /// Serves both as the deadline for a handshake reply and as the interval between
        /// reassembler prunes in Update.
        /// </summary>
        private const double HandshakeTimeoutSeconds = 10.0;

        private bool _initialized;
        /// <summary>
        /// Incremented once per SendPacket call, so every chunk of one packet carries the same
        /// sequence number; numbering starts at 1.
        /// </summary>
        private uint _nextSequenceId = 1;
        private readonly PvPPacketReassembler _reassembler = new();
        private readonly List<string> _recentLogs = new();
        private readonly List<FriendLobbyInfo> _friendLobbies = new();
        /// <summary>
        /// Reused for every receive; PollIncomingPackets grows it when a frame is larger, doubling
        /// it but never past the codec's maximum frame size.
        /// </summary>
        private byte[] _recvBuffer = new byte[65536];
        private DateTime _lastPruneUtc = DateTime.UtcNow;
        /// <summary>
        /// DateTime.MinValue means no handshake is waiting for a reply. SendHandshake sets it, and
        /// verification, timeout, opponent removal and LeaveLobby clear it.
        /// </summary>
        private DateTime _handshakeSentUtc = DateTime.MinValue;

        public string TransportName => "Steam P2P";
        public PvPConnectionState State { get; private set; } = PvPConnectionState.Disconnected;

        public ulong LocalSteamId { get; private set; }
        public ulong LocalId => LocalSteamId;

        public ulong CurrentLobbyId { get; private set; }

        public ulong OpponentSteamId { get; private set; }
        public ulong OpponentId => OpponentSteamId;

        public string LocalName { get; private set; } = string.Empty;
        public string OpponentName { get; private set; } = string.Empty;

        public string OpponentVersion { get; private set; } = string.Empty;
        public string LastRejectReason { get; private set; } = string.Empty;

        /// <summary>
        /// Queries Steam for the lobby owner on every read instead of caching it. It is false
        /// before the local ID is known or when not in a lobby.
        /// </summary>
        public bool IsHost => CurrentLobbyId != 0 && LocalSteamId != 0 && SteamNative.GetLobbyOwner(CurrentLobbyId) == LocalSteamId;

        public bool HandshakeComplete { get; private set; }
        /// <summary>
        /// Gate for game packets: the link is connected, the opponent's handshake was accepted and
        /// no reject reason is pending.
        /// </summary>
        public bool IsVersionVerified => State == PvPConnectionState.Connected && HandshakeComplete && string.IsNullOrEmpty(LastRejectReason);

        /// <summary>
        /// -1 means no round trip has been measured yet; it is reset whenever the opponent changes
        /// or leaves.
        /// </summary>
        public int LastPingMs { get; private set; } = -1;

        public void ClearRejectReason()
        {
            LastRejectReason = string.Empty;
        }

        public void Disconnect()
        {
            LeaveLobby();
        }

        public IReadOnlyList<string> RecentLogs => _recentLogs;
        public IReadOnlyList<FriendLobbyInfo> FriendLobbies => _friendLobbies;

        public event Action<PvPConnectionState>? OnStateChanged;
        public event Action<ulong, string>? OnOpponentJoined;
        public event Action<ulong>? OnOpponentLeft;
        public event Action<PvPPacket>? OnPacketReceived;

        private SteamPvPManager()
        {
        }

        /// <summary>
        /// Idempotent, so callbacks are registered only once for the life of the singleton. Steam
        /// does not have to be ready yet, because Update reads the local ID once it is.
        /// </summary>
        public void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;

            SteamNative.RegisterCallback<SteamNative.GameLobbyJoinRequested_t>(SteamNative.k_iCallback_GameLobbyJoinRequested, OnGameLobbyJoinRequested);
            SteamNative.RegisterCallback<SteamNative.LobbyChatUpdate_t>(SteamNative.k_iCallback_LobbyChatUpdate, OnLobbyChatUpdate);
            SteamNative.RegisterCallback<SteamNative.LobbyDataUpdate_t>(SteamNative.k_iCallback_LobbyDataUpdate, OnLobbyDataUpdate);
            SteamNative.RegisterCallback<SteamNative.P2PSessionRequest_t>(SteamNative.k_iCallback_P2PSessionRequest, OnP2PSessionRequest);
            SteamNative.RegisterCallback<SteamNative.P2PSessionConnectFail_t>(SteamNative.k_iCallback_P2PSessionConnectFail, OnP2PSessionConnectFail);

            AddLog("SteamPvPManager initialized. Waiting for Steam API...");
        }

        public void Update()
        {
            if (!_initialized)
            {
                return;
            }

            // Records the local identity on the first frame Steam reports ready, and allows P2P
            // traffic to be relayed through Steam when a direct connection is not possible.
            if (LocalSteamId == 0 && SteamNative.IsSteamReady)
            {
                LocalSteamId = SteamNative.GetLocalSteamId();
                LocalName = SteamNative.GetLocalPersonaName();
                SteamNative.AllowP2PPacketRelay(true);
                AddLog($"Steam ready: {LocalName} ({LocalSteamId})");
            }

            // Nothing below can work without a local ID, so polling waits until Steam is ready.
            if (LocalSteamId == 0)
            {
                return;
            }

            PollIncomingPackets();

            var now = DateTime.UtcNow;
            // At most once every 10 seconds, the reassembler is asked to prune with a 30-second
            // age limit.
            if ((now - _lastPruneUtc).TotalSeconds >= HandshakeTimeoutSeconds)
            {
                _lastPruneUtc = now;
                _reassembler.PruneStale(TimeSpan.FromSeconds(30));
            }

            // Times out a handshake sent at least 10 s ago that has had no valid reply. Example:
            // if it was sent at t=0 s and HandshakeComplete is still false at t=10.2 s, the
            // opponent is treated as lacking the mod.
            if (State == PvPConnectionState.Connected
                && !HandshakeComplete
                && _handshakeSentUtc != DateTime.MinValue
                && (now - _handshakeSentUtc).TotalSeconds >= HandshakeTimeoutSeconds)
            {
                string reason = OpponentName + " did not verify Nine Kings 1v1 PvP v0.2.1 (mod missing or outdated).";
                AddLog("VERIFICATION TIMEOUT: " + reason);
                // Cleared so the timeout cannot fire a second time for this handshake.
                _handshakeSentUtc = DateTime.MinValue;

                // The host keeps its lobby open, records the reason and drops only the opponent; a
                // guest leaves the lobby entirely.
                if (IsHost)
                {
                    LastRejectReason = reason;
                    HandleOpponentRemoved(OpponentSteamId);
                }
                else
                {
                    RejectAndLeaveLobby(reason);
                }
            }
        }

        /// <summary>
        /// Leaves any current lobby, then starts an asynchronous CreateLobby with two slots.
        /// Completion arrives in OnLobbyCreated through the registered call result.
        /// </summary>
        public void HostLobby(bool friendsOnly = true)
        {
            if (!EnsureSteamReady())
            {
                return;
            }

            LastRejectReason = string.Empty;

            if (CurrentLobbyId != 0)
            {
                LeaveLobby();
            }

            SetState(PvPConnectionState.CreatingLobby);

            int lobbyType = friendsOnly ? SteamNative.k_ELobbyTypeFriendsOnly : SteamNative.k_ELobbyTypePublic;

            ulong call = SteamNative.CreateLobby(lobbyType, 2);
            // A zero call handle means Steam did not take the request, so the state is rolled back
            // instead of waiting for a result.
            if (call == 0)
            {
                AddLog("CreateLobby failed immediately (handle == 0).");
                SetState(PvPConnectionState.Disconnected);
                return;
            }

            AddLog("Creating 1v1 Steam lobby...");

            SteamNative.RegisterCallResult<SteamNative.LobbyCreated_t>(call, SteamNative.k_iCallback_LobbyCreated, OnLobbyCreated);
        }

        /// <summary>
        /// Follows the same steps as HostLobby: validate, leave any current lobby, enter
        /// JoiningLobby and wait for OnLobbyEntered. A Steam invite also reaches it through
        /// OnGameLobbyJoinRequested.
        /// </summary>
        public void JoinLobby(ulong lobbyId)
        {
            if (!EnsureSteamReady())
            {
                return;
            }

            if (lobbyId == 0)
            {
                AddLog("Cannot join invalid lobby ID 0.");
                return;
            }

            // Clears an earlier rejection so IsVersionVerified can become true in the new lobby.
            LastRejectReason = string.Empty;

            if (CurrentLobbyId != 0)
            {
                LeaveLobby();
            }

            SetState(PvPConnectionState.JoiningLobby);

            ulong call = SteamNative.JoinLobby(lobbyId);
            if (call == 0)
            {
                AddLog($"JoinLobby({lobbyId}) failed immediately.");
                SetState(PvPConnectionState.Disconnected);
                return;
            }

            AddLog($"Joining lobby {lobbyId}...");

            SteamNative.RegisterCallResult<SteamNative.LobbyEnter_t>(call, SteamNative.k_iCallback_LobbyEnter, OnLobbyEntered);
        }

        public void OpenInviteOverlay()
        {
            if (CurrentLobbyId == 0)
            {
                AddLog("Host or join a lobby before inviting a friend.");
                return;
            }

            SteamNative.OpenInviteOverlay(CurrentLobbyId);
            AddLog("Opened Steam Friend Invite overlay.");
        }

        /// <summary>
        /// Rebuilds the list from scratch on each call. The list is cleared even when Steam is not
        /// ready, so callers then see it empty.
        /// </summary>
        public void RefreshFriendLobbies()
        {
            _friendLobbies.Clear();

            if (!EnsureSteamReady())
            {
                return;
            }

            int friendCount = SteamNative.GetFriendCount(SteamNative.k_EFriendFlagImmediate);

            for (int i = 0; i < friendCount; i++)
            {
                ulong friendId = SteamNative.GetFriendByIndex(i, SteamNative.k_EFriendFlagImmediate);
                if (friendId == 0)
                {
                    continue;
                }

                // Every friend who is in some lobby is listed, including lobbies of other modes; a
                // lobby's mode is not checked here.
                if (SteamNative.GetFriendGamePlayed(friendId, out var info)
                    && info.m_steamIDLobby != 0)
                {
                    string friendVersion = SteamNative.GetLobbyData(info.m_steamIDLobby, LobbyVersionKey) ?? string.Empty;
                    _friendLobbies.Add(new FriendLobbyInfo
                    {
                        FriendSteamId = friendId,
                        FriendName = SteamNative.GetFriendPersonaName(friendId),
                        LobbyId = info.m_steamIDLobby,
                        ModVersion = friendVersion
                    });
                }
            }

            AddLog($"Found {_friendLobbies.Count} friend(s) in a Steam lobby.");
        }

        /// <summary>
        /// Tears down in order: notify the opponent and close the session while the opponent ID is
        /// still set, leave the Steam lobby, then reset all per-match state. OnOpponentLeft fires
        /// last, after the state is already Disconnected. LastRejectReason is left untouched.
        /// </summary>
        public void LeaveLobby()
        {
            if (OpponentSteamId != 0)
            {
                // Must run before OpponentSteamId is cleared, because SendPacket refuses to send
                // without an opponent.
                SendPacket(PvPPacketType.Disconnect, Array.Empty<byte>(), false);
                SteamNative.CloseP2PSessionWithUser(OpponentSteamId);
            }

            if (CurrentLobbyId != 0)
            {
                AddLog($"Leaving lobby {CurrentLobbyId}.");
                SteamNative.LeaveLobby(CurrentLobbyId);
            }

            ulong previousOpponent = OpponentSteamId;
            CurrentLobbyId = 0;
            OpponentSteamId = 0;
            OpponentName = string.Empty;
            OpponentVersion = string.Empty;
            HandshakeComplete = false;
            _handshakeSentUtc = DateTime.MinValue;
            LastPingMs = -1;
            _reassembler.Clear();

            SetState(PvPConnectionState.Disconnected);

            if (previousOpponent != 0)
            {
                OnOpponentLeft?.Invoke(previousOpponent);
            }
        }

        /// <summary>
        /// Encodes the payload into one or more wire frames that share one sequence number and
        /// sends each one reliably. Returns false when there is no opponent or on the first chunk
        /// that fails to send. Chunks already sent stay sent, and the sequence number is used up
        /// either way.
        /// </summary>
        public bool SendPacket(PvPPacketType type, byte[] payload, bool compress = false)
        {
            if (OpponentSteamId == 0)
            {
                AddLog($"Cannot send {type}: no opponent connected.");
                return false;
            }

            uint sequence = _nextSequenceId++;
            List<byte[]> frames = PvPPacketCodec.Encode(type, sequence, payload, compress);

            for (int i = 0; i < frames.Count; i++)
            {
                if (!SteamNative.SendP2PPacket(OpponentSteamId, frames[i], frames[i].Length, SteamNative.k_EP2PSendReliable, P2PChannel))
                {
                    AddLog($"SendP2PPacket failed for {type} chunk {i + 1}/{frames.Count}.");
                    return false;
                }
            }

            return true;
        }

        public bool SendText(PvPPacketType type, string text, bool compress = false)
        {
            // Null text is sent as an empty payload.
            byte[] payload = Encoding.UTF8.GetBytes(text ?? string.Empty);
            return SendPacket(type, payload, compress);
        }

        public bool SendPing()
        {
            // The payload is the local send time in UTC ticks. The opponent echoes it back in a
            // Pong, so the RTT is computed from the local clock alone.
            long sentUtc = DateTime.UtcNow.Ticks;
            byte[] payload = BitConverter.GetBytes(sentUtc);
            return SendPacket(PvPPacketType.Ping, payload, false);
        }

        /// <summary>
        /// Starts the handshake timeout that Update checks. The payload is GUID|version|local name,
        /// which the other side splits on '|' in HandleHandshakeVerification.
        /// </summary>
        private void SendHandshake()
        {
            _handshakeSentUtc = DateTime.UtcNow;
            string handshake = $"com.belbenex.ninekings.pvp|0.2.1|{LocalName}";
            SendText(PvPPacketType.Handshake, handshake, false);
        }

        /// <summary>
        /// Handles at most 64 frames per call so a flood of frames cannot stall one Update; the
        /// rest wait for later frames.
        /// </summary>
        private void PollIncomingPackets()
        {
            int processed = 0;
            while (processed < 64 && SteamNative.IsP2PPacketAvailable(out uint available, P2PChannel))
            {
                processed++;
                if (available == 0)
                {
                    break;
                }

                // Oversized frames are read out of the queue and then thrown away, never passed to
                // the reassembler.
                if (available > PvPPacketCodec.MaxWireFrameBytes)
                {
                    _ = SteamNative.ReadP2PPacket(new byte[Math.Min(available, 65536)], out _, out ulong dropRemote, P2PChannel);
                    AddLog($"Dropped oversized P2P frame ({available} bytes) from {dropRemote}.");
                    continue;
                }

                if (_recvBuffer.Length < available)
                {
                    // Growth example: a 70000-byte frame with a 65536-byte buffer gives max(70000,
                    // 131072) = 131072, which is then capped at MaxWireFrameBytes. The earlier
                    // check keeps available within that cap.
                    _recvBuffer = new byte[Math.Min(PvPPacketCodec.MaxWireFrameBytes, (int)Math.Max(available, (uint)(_recvBuffer.Length * 2)))];
                }

                if (!SteamNative.ReadP2PPacket(_recvBuffer, out uint size, out ulong remote, P2PChannel))
                {
                    break;
                }

                // Frames from anyone other than the current opponent are read and ignored,
                // including all frames that arrive before an opponent is set.
                if (OpponentSteamId == 0 || remote != OpponentSteamId)
                {
                    AddLog($"Ignored P2P packet from non-opponent {remote}.");
                    continue;
                }

                // Returns false while a multi-chunk packet is still incomplete, so only finished
                // packets are handled.
                if (!_reassembler.TryAcceptFrame(remote, _recvBuffer, (int)size, out PvPPacket completed))
                {
                    continue;
                }

                HandleCompletedPacket(completed);
            }
        }

        /// <summary>
        /// Handshake, Ping, Pong and Disconnect pass before verification so the handshake can
        /// finish and ping and teardown still work. Every other type is dropped until
        /// IsVersionVerified is true.
        /// </summary>
        private void HandleCompletedPacket(PvPPacket packet)
        {
            if (packet.Type != PvPPacketType.Handshake
                && packet.Type != PvPPacketType.Ping
                && packet.Type != PvPPacketType.Pong
                && packet.Type != PvPPacketType.Disconnect
                && !IsVersionVerified)
            {
                AddLog($"Dropped unverified {packet.Type} packet before version handshake completed.");
                return;
            }

            switch (packet.Type)
            {
                case PvPPacketType.Ping:
                    SendPacket(PvPPacketType.Pong, packet.Payload, false);
                    break;

                case PvPPacketType.Pong:
                    if (packet.Payload.Length >= sizeof(long))
                    {
                        long sent = BitConverter.ToInt64(packet.Payload, 0);
                        // RTT is now minus the echoed ticks: for example 1,250,000 ticks gives 125
                        // ms. The result is clamped at zero.
                        LastPingMs = Math.Max(0, (int)TimeSpan.FromTicks(DateTime.UtcNow.Ticks - sent).TotalMilliseconds);
                        AddLog($"Pong received: {LastPingMs} ms RTT");
                    }
                    break;

                case PvPPacketType.Handshake:
                    HandleHandshakeVerification(packet.GetPayloadAsUtf8());
                    // Returns instead of breaking, so handshake packets never reach
                    // OnPacketReceived listeners.
                    return;

                case PvPPacketType.ChatMessage:
                    // Line breaks are flattened and the length is capped at 200 characters, so
                    // each message stays a single log line.
                    string message = packet.GetPayloadAsUtf8().Replace('\r', ' ').Replace('\n', ' ');
                    if (message.Length > 200)
                    {
                        message = message.Substring(0, 200);
                    }
                    AddLog("[Opponent] " + message);
                    break;

                case PvPPacketType.KingdomSnapshot:
                    AddLog($"Received KingdomSnapshot packet ({packet.Payload.Length} bytes, seq={packet.SequenceId})");
                    break;

                case PvPPacketType.Disconnect:
                    AddLog(OpponentName + " sent Disconnect.");
                    HandleOpponentRemoved(OpponentSteamId);
                    break;
            }

            // Listener exceptions are logged and swallowed, so a failing handler cannot abort the
            // poll loop.
            try { OnPacketReceived?.Invoke(packet); }
            catch (Exception ex) { Plugin.Log?.LogError($"[SteamPvPManager] OnPacketReceived listener threw: {ex}"); }
        }

        /// <summary>
        /// A result of 1 is Steam's EResult OK. On success the tag, mod GUID, version and host name
        /// are published as lobby data, so joiners can check compatibility before the P2P
        /// handshake.
        /// </summary>
        private void OnLobbyCreated(SteamNative.LobbyCreated_t data, bool ioFailure)
        {
            if (ioFailure || data.m_eResult != 1 || data.m_ulSteamIDLobby == 0)
            {
                AddLog($"CreateLobby failed (ioFailure={ioFailure}, result={data.m_eResult}).");
                SetState(PvPConnectionState.Disconnected);
                return;
            }

            CurrentLobbyId = data.m_ulSteamIDLobby;
            SteamNative.SetLobbyData(CurrentLobbyId, LobbyTagKey, LobbyTagValue);
            SteamNative.SetLobbyData(CurrentLobbyId, LobbyModGuidKey, "com.belbenex.ninekings.pvp");
            SteamNative.SetLobbyData(CurrentLobbyId, LobbyVersionKey, "0.2.1");
            SteamNative.SetLobbyData(CurrentLobbyId, LobbyHostNameKey, LocalName);
            SteamNative.SetLobbyJoinable(CurrentLobbyId, true);

            SetState(PvPConnectionState.InLobbyWaitingForOpponent);
            AddLog($"Hosted 1v1 lobby: {CurrentLobbyId} (v0.2.1, waiting for friend)");
        }

        /// <summary>
        /// Checks the lobby metadata leniently, allowing missing keys, before looking for an
        /// opponent; OnLobbyDataUpdate later runs the strict check.
        /// </summary>
        private void OnLobbyEntered(SteamNative.LobbyEnter_t data, bool ioFailure)
        {
            if (ioFailure || data.m_EChatRoomEnterResponse != SteamNative.k_EChatRoomEnterResponseSuccess || data.m_ulSteamIDLobby == 0)
            {
                AddLog($"JoinLobby failed (ioFailure={ioFailure}, response={data.m_EChatRoomEnterResponse}).");
                SetState(PvPConnectionState.Disconnected);
                return;
            }

            CurrentLobbyId = data.m_ulSteamIDLobby;
            AddLog($"Joined lobby {CurrentLobbyId}. Verifying mod & version...");

            // On a mismatch VerifyJoinedLobbyMetadata has already left the lobby, so nothing more
            // is done here.
            if (!VerifyJoinedLobbyMetadata(CurrentLobbyId, strictMissingCheck: false))
            {
                return;
            }

            RefreshLobbyMembers();
        }

        private void OnGameLobbyJoinRequested(SteamNative.GameLobbyJoinRequested_t data)
        {
            string friendName = SteamNative.GetFriendPersonaName(data.m_steamIDFriend);
            AddLog($"Steam invite accepted from {friendName} -> joining lobby {data.m_steamIDLobby}");
            JoinLobby(data.m_steamIDLobby);
        }

        /// <summary>
        /// Ignores updates for other lobbies. A member entering triggers a member rescan; an
        /// exit-type change counts only when it is the current opponent.
        /// </summary>
        private void OnLobbyChatUpdate(SteamNative.LobbyChatUpdate_t data)
        {
            if (data.m_ulSteamIDLobby != CurrentLobbyId)
            {
                return;
            }

            uint changeFlags = data.m_rgfChatMemberStateChange;
            const uint kExitedLike = SteamNative.k_EChatMemberStateChangeLeft | SteamNative.k_EChatMemberStateChangeDisconnected
                | SteamNative.k_EChatMemberStateChangeKicked | SteamNative.k_EChatMemberStateChangeBanned;

            if ((changeFlags & SteamNative.k_EChatMemberStateChangeEntered) != 0)
            {
                AddLog("Player joined lobby: " + SteamNative.GetFriendPersonaName(data.m_ulSteamIDUserChanged));
                RefreshLobbyMembers();
            }
            else if ((changeFlags & kExitedLike) != 0 && data.m_ulSteamIDUserChanged == OpponentSteamId)
            {
                AddLog("Opponent left lobby (" + OpponentName + ").");
                HandleOpponentRemoved(OpponentSteamId);
            }
        }

        /// <summary>
        /// Runs the strict metadata check whenever this lobby's data updates successfully; for the
        /// host it returns at once.
        /// </summary>
        private void OnLobbyDataUpdate(SteamNative.LobbyDataUpdate_t data)
        {
            if (data.m_ulSteamIDLobby != CurrentLobbyId || data.m_bSuccess == 0)
            {
                return;
            }

            VerifyJoinedLobbyMetadata(CurrentLobbyId, strictMissingCheck: true);
        }

        /// <summary>
        /// Returns true for the host or when there is no lobby. With strictMissingCheck false,
        /// absent keys pass and only values that are present but different reject; with it true, a
        /// missing or wrong tag also rejects. Every rejection leaves the lobby and returns false.
        /// Example: a version key of 0.2.0 rejects with a mismatch message, while an empty version
        /// key passes.
        /// </summary>
        private bool VerifyJoinedLobbyMetadata(ulong lobbyId, bool strictMissingCheck)
        {
            if (lobbyId == 0 || IsHost)
            {
                return true;
            }

            string lobbyTag = SteamNative.GetLobbyData(lobbyId, LobbyTagKey) ?? string.Empty;
            string lobbyModGuid = SteamNative.GetLobbyData(lobbyId, LobbyModGuidKey) ?? string.Empty;
            string lobbyVersion = SteamNative.GetLobbyData(lobbyId, LobbyVersionKey) ?? string.Empty;

            if (strictMissingCheck && !string.Equals(lobbyTag, LobbyTagValue, StringComparison.Ordinal))
            {
                RejectAndLeaveLobby("Incompatible lobby: host is not running Nine Kings 1v1 PvP.");
                return false;
            }

            if (!string.IsNullOrEmpty(lobbyTag) && !string.Equals(lobbyTag, LobbyTagValue, StringComparison.Ordinal))
            {
                RejectAndLeaveLobby("Incompatible lobby: host is not running Nine Kings 1v1 PvP.");
                return false;
            }

            if (!string.IsNullOrEmpty(lobbyModGuid) && !string.Equals(lobbyModGuid, "com.belbenex.ninekings.pvp", StringComparison.Ordinal))
            {
                RejectAndLeaveLobby("Incompatible lobby: different mod detected.");
                return false;
            }

            if (!string.IsNullOrEmpty(lobbyVersion) && !string.Equals(lobbyVersion, "0.2.1", StringComparison.Ordinal))
            {
                RejectAndLeaveLobby($"Version mismatch! Host has v{lobbyVersion}, you have v0.2.1. Both players must match.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses the opponent's guid|version|name handshake. Three or more fields give the GUID
        /// and version; exactly two are read with the first as the version and no GUID; fewer leave
        /// both empty. Both values must equal the expected ones.
        /// </summary>
        private void HandleHandshakeVerification(string payload)
        {
            string raw = payload ?? string.Empty;
            string[] parts = raw.Split('|');

            // Format "guid|version|hostname".
            string opponentGuid = string.Empty;
            string opponentVersion = string.Empty;
            if (parts.Length >= 3)
            {
                opponentGuid = parts[0].Trim();
                opponentVersion = parts[1].Trim();
            }
            else if (parts.Length == 2)
            {
                opponentVersion = parts[0].Trim();
            }

            bool guidMatches = string.Equals(opponentGuid, "com.belbenex.ninekings.pvp", StringComparison.Ordinal);
            bool versionMatches = string.Equals(opponentVersion, "0.2.1", StringComparison.Ordinal);

            if (!guidMatches || !versionMatches)
            {
                string reason;
                // Chooses the reason: a wrong version takes precedence. The second branch is
                // reached only by a matching version with no GUID, such as the expected version
                // followed by |Name. Anything else, such as a wrong GUID or an empty payload, is
                // reported as an incompatible mod.
                if (!string.IsNullOrEmpty(opponentVersion) && !versionMatches)
                {
                    reason = $"Version mismatch! {OpponentName} has v{opponentVersion}, you have v0.2.1. Both players must match.";
                }
                else if (string.IsNullOrEmpty(opponentGuid) && !string.IsNullOrEmpty(opponentVersion))
                {
                    reason = $"Version mismatch! {OpponentName} has older v{opponentVersion}, you have v0.2.1.";
                }
                else
                {
                    reason = $"Incompatible mod! {OpponentName} is not running Nine Kings 1v1 PvP v0.2.1.";
                }

                AddLog($"HANDSHAKE REJECTED: {reason} (raw='{raw}')");

                if (IsHost)
                {
                    LastRejectReason = reason;
                    HandleOpponentRemoved(OpponentSteamId);
                }
                else
                {
                    RejectAndLeaveLobby(reason);
                }
                return;
            }

            // Success clears the pending timeout and any reason, which makes IsVersionVerified
            // true. OnOpponentJoined fires only here, after verification, and not when the P2P
            // link opens.
            OpponentVersion = opponentVersion;
            HandshakeComplete = true;
            _handshakeSentUtc = DateTime.MinValue;
            LastRejectReason = string.Empty;
            AddLog($"Verified {OpponentName} on Nine Kings 1v1 PvP v{opponentVersion}!");
            OnOpponentJoined?.Invoke(OpponentSteamId, OpponentName);
        }

        /// <summary>
        /// The reason is set before LeaveLobby, which does not clear it, so it survives the
        /// teardown.
        /// </summary>
        private void RejectAndLeaveLobby(string reason)
        {
            AddLog("REJECTED: " + reason);
            LastRejectReason = reason;
            LeaveLobby();
        }

        /// <summary>
        /// Accepts sessions only from other members of the current lobby, and makes the first such
        /// peer the opponent if none is set yet. Other peers are never accepted.
        /// </summary>
        private void OnP2PSessionRequest(SteamNative.P2PSessionRequest_t data)
        {
            if (CurrentLobbyId != 0 && IsMemberOfCurrentLobby(data.m_steamIDRemote))
            {
                SteamNative.AcceptP2PSessionWithUser(data.m_steamIDRemote);
                AddLog($"Accepted P2P session with {SteamNative.GetFriendPersonaName(data.m_steamIDRemote)}");

                if (OpponentSteamId == 0)
                {
                    SetOpponent(data.m_steamIDRemote);
                }
            }
            else
            {
                AddLog($"Rejected unsolicited P2P session from {data.m_steamIDRemote}");
            }
        }

        private void OnP2PSessionConnectFail(SteamNative.P2PSessionConnectFail_t data)
        {
            AddLog($"P2P session error with {data.m_steamIDRemote}: code={data.m_eP2PSessionError}");
        }

        /// <summary>
        /// Takes the first member other than the local player; in a two-slot lobby that is the only
        /// possible opponent. If nobody else is present, the state goes back to waiting.
        /// </summary>
        private void RefreshLobbyMembers()
        {
            if (CurrentLobbyId == 0)
            {
                return;
            }

            int memberCount = SteamNative.GetNumLobbyMembers(CurrentLobbyId);
            ulong candidateOpponent = 0;

            for (int i = 0; i < memberCount; i++)
            {
                ulong memberId = SteamNative.GetLobbyMemberByIndex(CurrentLobbyId, i);
                if (memberId != 0 && memberId != LocalSteamId)
                {
                    candidateOpponent = memberId;
                    break;
                }
            }

            if (candidateOpponent != 0)
            {
                SetOpponent(candidateOpponent);
            }
            else
            {
                SetState(PvPConnectionState.InLobbyWaitingForOpponent);
            }
        }

        /// <summary>
        /// Does nothing if already connected to this same opponent, so repeated member refreshes do
        /// not resend the handshake. Otherwise it resets per-opponent state, accepts the session,
        /// marks the state Connected and sends the handshake and then a ping. The replies can be
        /// processed before verification because those packet types bypass the gate.
        /// </summary>
        private void SetOpponent(ulong opponentId)
        {
            if (OpponentSteamId == opponentId && State == PvPConnectionState.Connected)
            {
                return;
            }

            OpponentSteamId = opponentId;
            OpponentName = SteamNative.GetFriendPersonaName(opponentId);
            OpponentVersion = string.Empty;
            HandshakeComplete = false;
            LastPingMs = -1;

            SteamNative.AcceptP2PSessionWithUser(opponentId);
            SetState(PvPConnectionState.Connected);
            AddLog($"Connected to opponent: {OpponentName} ({OpponentSteamId}) - verifying version...");

            SendHandshake();
            SendPing();
        }

        /// <summary>
        /// Drops only the opponent: any lobby is kept and the state falls back to waiting, or to
        /// Disconnected when there is no lobby. LastRejectReason is not cleared, so a host-side
        /// rejection stays visible.
        /// </summary>
        private void HandleOpponentRemoved(ulong opponentId)
        {
            if (opponentId != 0)
            {
                SteamNative.CloseP2PSessionWithUser(opponentId);
            }

            OpponentSteamId = 0;
            OpponentName = string.Empty;
            OpponentVersion = string.Empty;
            HandshakeComplete = false;
            _handshakeSentUtc = DateTime.MinValue;
            LastPingMs = -1;
            _reassembler.Clear();

            SetState(CurrentLobbyId != 0 ? PvPConnectionState.InLobbyWaitingForOpponent : PvPConnectionState.Disconnected);
            OnOpponentLeft?.Invoke(opponentId);
        }

        /// <summary>
        /// Excludes zero and the local player's ID, then scans the lobby member list in order.
        /// </summary>
        private bool IsMemberOfCurrentLobby(ulong steamId)
        {
            if (CurrentLobbyId == 0 || steamId == 0 || steamId == LocalSteamId)
            {
                return false;
            }

            int count = SteamNative.GetNumLobbyMembers(CurrentLobbyId);
            for (int i = 0; i < count; i++)
            {
                if (SteamNative.GetLobbyMemberByIndex(CurrentLobbyId, i) == steamId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Also records the local identity if Update has not done so yet; returns false while Steam
        /// reports no local ID.
        /// </summary>
        private bool EnsureSteamReady()
        {
            if (!SteamNative.IsSteamReady)
            {
                AddLog("Steam is not initialized yet. Wait until the game finishes loading.");
                return false;
            }

            if (LocalSteamId == 0)
            {
                LocalSteamId = SteamNative.GetLocalSteamId();
                LocalName = SteamNative.GetLocalPersonaName();
            }

            return LocalSteamId != 0;
        }

        /// <summary>
        /// Events fire only on real transitions, so calling SetState again with the current value
        /// is silent.
        /// </summary>
        private void SetState(PvPConnectionState newState)
        {
            if (State == newState)
            {
                return;
            }

            State = newState;
            OnStateChanged?.Invoke(newState);
        }

        /// <summary>
        /// Keeps the newest 25 entries, each stamped with local time, and removes the oldest first;
        /// the plugin log receives the message without the stamp.
        /// </summary>
        private void AddLog(string message)
        {
            string stamped = $"[{DateTime.Now:HH:mm:ss}] {message}";
            Plugin.Log?.LogInfo($"[PvP] {message}");

            _recentLogs.Add(stamped);
            if (_recentLogs.Count > 25)
            {
                _recentLogs.RemoveAt(0);
            }
        }
    }
}
