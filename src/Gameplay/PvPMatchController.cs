using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Gameplay;
using _9_Kings_Mod.Networking;
using UnityEngine;

namespace _9_Kings_Mod.Gameplay
{
    /// <summary>
    /// Central Gameplay Engine and Control Surface for 9 Kings 1v1 PvP Sync.
    /// Orchestrates cross-PC match lifecycle, mode toggles, and independent attack control states.
    /// </summary>
    public sealed class PvPMatchController
    {
        /// <summary>
        /// A single instance for the whole process with a private constructor, so its state
        /// outlives scene loads. PrepareSyntheticMultiplayerSession and EndMatch are the only
        /// places that reset it.
        /// </summary>
        public static PvPMatchController Instance { get; } = new PvPMatchController();

        /// <summary>
        /// Standard virtual PvP Player ID for the remote opponent inside the synthetic multiplayer session.
        /// </summary>
        public const int SyntheticOpponentPlayerId = 9001;

        // --- HOTSWAP CONTROL SURFACE ---

        /// <summary>True if PvP 1v1 mode is armed/checked in the Play With Friends UI.</summary>
        public bool IsPvPModeArmed { get; private set; } = false;

        /// <summary>True if a live 1v1 PvP match is currently active.</summary>
        public bool IsMatchActive { get; private set; } = false;

        /// <summary>Rule engine holding configurations.</summary>
        public PvPMatchRules Rules { get; } = new PvPMatchRules();

        /// <summary>Current phase within the active synchronous battle turn.</summary>
        public PvPTurnPhase TurnPhase { get; private set; } = PvPTurnPhase.Idle;

        /// <summary>Shared map seed currently configured in the match rules.</summary>
        public int SharedSeed => Rules.SharedSeed;

        // --- SIMULTANEOUS HEARTS / LIVES TRACKING ---

        /// <summary>Local player's current Hearts (lives) within this 1v1 match.</summary>
        public int LocalHearts { get; private set; } = 5;

        /// <summary>Remote opponent's current Hearts (lives) within this 1v1 match.</summary>
        public int OpponentHearts { get; private set; } = 5;

        /// <summary>Final outcome of the match.</summary>
        public PvPMatchOutcome MatchOutcome { get; private set; } = PvPMatchOutcome.None;

        /// <summary>Human-readable summary of the last concluded Clash.</summary>
        public string LastClashSummary { get; private set; } = string.Empty;

        /// <summary>Human-readable reason why the match ended, if any.</summary>
        public string MatchOverReason { get; private set; } = string.Empty;

        /// <summary>True if the opponent has requested a rematch (set by Match Over screen dialog).</summary>
        public bool OpponentWantsRematch { get; private set; } = false;

        /// <summary>True if the local player has requested a rematch from the Match Over screen.</summary>
        public bool LocalRequestedRematch { get; private set; } = false;

        // --- CLASH TURN STATUS HUD ---

        /// <summary>Current wave/year number (1-indexed).</summary>
        public int CurrentWaveNumber { get; private set; } = 0;

        /// <summary>True if the current wave year is one of the alternating Clash Waves.</summary>
        public bool IsCurrentWaveClash => IsMatchActive && Rules.IsClashWave(CurrentWaveNumber);

        /// <summary>Number of shared Clashes completed in this 1v1 match.</summary>
        public int ClashesCompleted { get; private set; } = 0;

        /// <summary>Human-readable status banner for UI, hover cards, and phase-change toasts.</summary>
        public string StatusBanner { get; private set; } = string.Empty;

        /// <summary>Full battle history log of every completed Clash during this 1v1 PvP match.</summary>
        private readonly System.Collections.Generic.List<ClashHistoryEntry> _clashHistory = new System.Collections.Generic.List<ClashHistoryEntry>();

        /// <summary>Read-only access to the match's battle history log.</summary>
        public System.Collections.Generic.IReadOnlyList<ClashHistoryEntry> ClashHistory => _clashHistory;

        /// <summary>True when local player has finished building and is ready for the next Clash.</summary>
        public bool LocalReady { get; private set; } = false;

        /// <summary>True when opponent has finished building and is ready for the current Clash.</summary>
        public bool OpponentReady => _opponentReadyWaves.Contains(CurrentWaveNumber);

        /// <summary>True when the opponent's frozen board snapshot is downloaded and ready to inject for the current Clash.</summary>
        public bool HasOpponentSnapshotForTurn => _opponentSnapshotsByWave.ContainsKey(CurrentWaveNumber);

        /// <summary>Human-readable status summary of the most recently received opponent board snapshot.</summary>
        public string LatestOpponentSnapshotSummary { get; private set; } = string.Empty;

        private readonly ClashCastleAutoAim _castleAutoAim = new ClashCastleAutoAim();
        private readonly ClashCombatGuards _combatGuards = new ClashCombatGuards();
        private readonly PvEShopPenaltyController _shopPenalty = new PvEShopPenaltyController();
        private readonly ClashControlOverrides _controlOverrides = new ClashControlOverrides();
        private readonly ClashBoardManager _boardManager;

        /// <summary>
        /// These stores are keyed by year because packets for a later year can arrive before the
        /// local side reaches it.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, global::Gameplay.GameSnapshot> _opponentSnapshotsByWave = new System.Collections.Generic.Dictionary<int, global::Gameplay.GameSnapshot>();
        private readonly System.Collections.Generic.HashSet<int> _opponentReadyWaves = new System.Collections.Generic.HashSet<int>();
        private readonly System.Collections.Generic.Dictionary<int, PvPBattleReport> _localClashReportsByWave = new System.Collections.Generic.Dictionary<int, PvPBattleReport>();
        private readonly System.Collections.Generic.Dictionary<int, PvPBattleReport> _opponentClashReportsByWave = new System.Collections.Generic.Dictionary<int, PvPBattleReport>();
        /// <summary>
        /// This set is never pruned during a match. It is cleared only when a match starts or ends.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _resolvedClashWaves = new System.Collections.Generic.HashSet<int>();

        // --- PRE-MATCH HANDSHAKE BUFFERS ---
        private string _pendingPreMatchOpponentKing;
        /// <summary>
        /// These buffers hold packets that arrive before the local run starts. They are capped at 8
        /// ready years and 4 snapshots.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _pendingPreMatchReadyWaves = new System.Collections.Generic.HashSet<int>();
        private readonly System.Collections.Generic.List<string> _pendingPreMatchSnapshotJsons = new System.Collections.Generic.List<string>();

        // --- SAVED NATIVE OPTIONS ---
        private bool _savedDisableSubmitRun;
        private bool _hasSavedDisableSubmitRun;
        private float _savedStalemateStartMultiplayer;
        private bool _hasSavedStalemateStart;

        private IPvPTransport _boundTransport;
        private bool _resumeViaStartBattleButton;
        /// <summary>
        /// Null means no Clash report was captured before EndWave.
        /// </summary>
        private PvPBattleReport? _capturedClashReportForEndWave;
        private bool _capturedPvELossForEndWave;
        private System.DateTime _clashToastExpiresUtc = System.DateTime.MinValue;
        private System.DateTime _serverShieldCooldownUntilUtc = System.DateTime.MinValue;

        private UnityEngine.Application.LogCallback _unityExceptionCallback;
        private bool _initialized = false;

        private PvPMatchController()
        {
            _boardManager = new ClashBoardManager(_castleAutoAim, _controlOverrides, _combatGuards);
            // The same range as RerollSharedSeed. Each process starts with its own seed until the
            // host's MatchConfig arrives.
            Rules.SharedSeed = new System.Random().Next(100000, 999999999);
        }

        public bool IsClashHighlightPhase => IsMatchActive && (TurnPhase == PvPTurnPhase.ClashReadyToStart || TurnPhase == PvPTurnPhase.ClashInBattle);

        /// <summary>Persistent clash action button override / Auto toggle.</summary>
        public ClashAutoSpeedMode ClashAutoSpeedMode
        {
            get { return _controlOverrides.AutoSpeedMode; }
            set { _controlOverrides.AutoSpeedMode = value; }
        }

        /// <summary>Human-readable active clash mode label (for native menu/pause display).</summary>
        public string ClashAutoSpeedLabel => _controlOverrides.AutoSpeedDisplayLabel;

        /// <summary>Cycles through the persistent Clash speed modes.</summary>
        public void CycleClashAutoSpeedMode() => _controlOverrides.CycleAutoSpeedMode();

        /// <summary>True if a clash toast notification is currently active.</summary>
        public bool HasActiveClashToast => IsMatchActive && !string.IsNullOrEmpty(ClashToastTitle) && System.DateTime.UtcNow < _clashToastExpiresUtc;

        /// <summary>Clash Toast Tone: -1 = loss, 1 = win, other values neutral.</summary>
        public int ClashToastTone { get; private set; }

        /// <summary>Clear phase-change toast text from UIs and match-end overlay flows.</summary>
        public string ClashToastTitle { get; private set; } = string.Empty;

        /// <summary>Human-readable subtitle of the active clash toast.</summary>
        public string ClashToastSubtitle { get; private set; } = string.Empty;

        // --- PROXY MULTIPLAYER SESSION FIELDS ---

        internal MultiplayerSystems.MultiplayerRunData SyntheticOpponentRun => _syntheticOpponentRun;
        internal MultiplayerSystems.MultiplayerGameSnapshots SyntheticOpponentSnapshots => _syntheticOpponentSnapshots;
        /// <summary>
        /// Unlike ResolveActiveClashSnapshot, this falls back to the per-year store without
        /// latching.
        /// </summary>
        internal global::Gameplay.GameSnapshot ActiveOpponentSnapshot => _activeClashSnapshot ?? (_opponentSnapshotsByWave.TryGetValue(CurrentWaveNumber, out var s) ? s : null);

        /// <summary>Request to switch the next native wave tick through Clash combat timers.</summary>
        internal bool BypassTurnGateOnce { get; set; } = false;

        /// <summary>Native PvE life changes are suppressed while a PvE year of the 1v1 match is in battle.</summary>
        internal bool SuppressPvELifeChange { get; private set; } = false;

        /// <summary>True when official community servers should be blocked during and shortly after remote PvP.</summary>
        public bool ShouldBlockOfficialServers
        {
            get
            {
                if (IsMatchActive)
                {
                    return true;
                }

                if (System.DateTime.UtcNow < _serverShieldCooldownUntilUtc)
                {
                    return true;
                }

                try
                {
                    var session = MultiplayerSystems.MultiplayerManager.Session;
                    // This also blocks when the synthetic session is still installed even though
                    // no match is active. If the lookup throws, the exception is swallowed and
                    // that case counts as not blocking.
                    if (session != null && session.TryGetDataByPlayerId(SyntheticOpponentPlayerId, out _))
                    {
                        return true;
                    }
                }
                catch { }

                return false;
            }
        }

        // --- SYNTHETIC OPPONENT DATA ---
        private MultiplayerSystems.MultiplayerRunData _syntheticOpponentRun;
        private MultiplayerSystems.MultiplayerGameSnapshots _syntheticOpponentSnapshots;

        /// <summary>Frozen opponent kingdom snapshot for the current Clash sync turn.</summary>
        private global::Gameplay.GameSnapshot _activeClashSnapshot;

        /// <summary>Initializes the singleton controller and subscribes to transport host changes.</summary>
        public void Initialize()
        {
            // Safe to call more than once, so the transport and log handlers are never subscribed
            // twice.
            if (_initialized) return;
            _initialized = true;

            try
            {
                UnityEngine.Application.SetStackTraceLogType(UnityEngine.LogType.Exception, StackTraceLogType.ScriptOnly);
                // logMessageReceived takes a native delegate, so the managed method is converted
                // first. The field keeps the converted delegate referenced for as long as the
                // controller exists.
                _unityExceptionCallback = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityEngine.Application.LogCallback>(new System.Action<string, string, UnityEngine.LogType>(OnUnityLogReceived));
                UnityEngine.Application.logMessageReceived += _unityExceptionCallback;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[PvPMatch] Exception trace hook warning: {ex.Message}");
            }

            // The subscription comes first and the direct call second. Transports activated later
            // get bound, and one already active is bound now.
            PvPTransportHost.OnActiveTransportChanged += RebindTransport;
            RebindTransport(PvPTransportHost.Active);

            Plugin.Log?.LogInfo($"[PvPMatch] Initialized ({Rules.ModeDisplayName}, SharedSeed={Rules.SharedSeed}, Hearts={Rules.StartingHearts}).");
        }

        private readonly System.Collections.Generic.HashSet<string> _loggedExceptionTraces = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Unity Application Log Callback that logs each distinct exception or error raised during an active match.
        /// </summary>
        private void OnUnityLogReceived(string condition, string stackTrace, UnityEngine.LogType type)
        {
            // Only exceptions and errors are recorded; warnings and plain logs are skipped.
            if (type != UnityEngine.LogType.Exception && type != UnityEngine.LogType.Error)
            {
                return;
            }

            if (!IsMatchActive)
            {
                return;
            }

            // Identical message and stack pairs are logged once per match, since the set is
            // cleared at match start. The number in the log is the count of distinct traces.
            var key = condition + "|" + stackTrace;
            if (_loggedExceptionTraces.Add(key))
            {
                Plugin.Log?.LogError($"[PvP-Diag] Unity Exception #{_loggedExceptionTraces.Count} (Wave {CurrentWaveNumber}, Phase={TurnPhase}): {condition}\n{stackTrace}");
            }
        }

        private bool _hasEnteredGameplayScene = false;

        /// <summary>Main Unity Update loop for controller monitoring.</summary>
        public void Update()
        {
            if (!_initialized) return;

            if (IsMatchActive)
            {
                if (Core.Wave.Instance != null)
                {
                    // The match is never ended before the Gameplay scene has been reached once, so
                    // the load from the menu does not count as leaving.
                    _hasEnteredGameplayScene = true;
                    _castleAutoAim.EnsureLocalPlayerCastleInstanceIntact("Update");
                }
                else if (_hasEnteredGameplayScene)
                {
                    // Here true means the player has left: wave data is gone, or the active scene
                    // is not "Gameplay". If the scene lookup throws, the player is treated as
                    // still in the scene.
                    var hasLeftGameplay = Core.Wave.Data == null;
                    if (!hasLeftGameplay)
                    {
                        try
                        {
                            var sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
                            if (!string.IsNullOrEmpty(sceneName) && !string.Equals(sceneName, "Gameplay", StringComparison.OrdinalIgnoreCase))
                            {
                                hasLeftGameplay = true;
                            }
                        }
                        catch { }
                    }

                    if (hasLeftGameplay)
                    {
                        EndMatch("Returned to menu.");
                        return;
                    }
                }
            }

            // Runs even with no match active; IsMatchActive is passed in as an argument.
            _boardManager.Update(IsMatchActive, CurrentWaveNumber, Rules.ForceAutoAttackOnClash, _syntheticOpponentSnapshots, ResolveActiveClashSnapshot, LaunchClashCombatNow, UpdateStatusBanner);

            // Combat guard monitoring loop
            _combatGuards.Update(IsMatchActive, TurnPhase, CurrentWaveNumber);
        }

        // --- HOTSWAPPABLE RULES TOGGLES ---

        /// <summary>Host-only: rule/match config cannot be changed once a guest is connected.</summary>
        private bool CanModifyMatchRules() => !(_boundTransport != null && _boundTransport.State == PvPConnectionState.Connected && !_boundTransport.IsHost);

        /// <summary>Enables or disables PvP 1v1 mode.</summary>
        public void SetPvPModeArmed(bool armed)
        {
            // Connected guests are refused here. Anyone who is not connected can change the rules
            // locally.
            if (!CanModifyMatchRules()) return;
            IsPvPModeArmed = armed;
            UpdateStatusBanner();
            Plugin.Log?.LogInfo($"[PvPMatch] PvP Mode Armed = {armed} ({Rules.ModeDisplayName}, SharedSeed={Rules.SharedSeed})");

            // Sync settings to guest
            if (_boundTransport != null && _boundTransport.State == PvPConnectionState.Connected && _boundTransport.IsHost)
            {
                // Only the host pushes the new config.
                SendMatchConfig();
            }
        }

        /// <summary>Toggles shared map seeding determinism.</summary>
        public void ToggleSharedSeed()
        {
            if (!CanModifyMatchRules()) return;
            Rules.UseSharedSeed = !Rules.UseSharedSeed;
            Plugin.Log?.LogInfo($"[PvPMatch] UseSharedSeed -> {Rules.UseSharedSeed} (SharedSeed={Rules.SharedSeed})");
            UpdateStatusBanner();

            if (_boundTransport != null && _boundTransport.State == PvPConnectionState.Connected && _boundTransport.IsHost)
            {
                SendMatchConfig();
            }
        }

        /// <summary>Rerolls SharedSeed.</summary>
        public void RerollSharedSeed()
        {
            if (!CanModifyMatchRules()) return;
            // Next's upper bound is exclusive, so the seed falls in 100000..999999998. A connected
            // guest has already returned at CanModifyMatchRules, so only the host or an offline
            // player gets this far.
            Rules.SharedSeed = new System.Random().Next(100000, 999999999);
            Plugin.Log?.LogInfo($"[PvPMatch] Shared Seed rerolled -> {Rules.SharedSeed}");
            UpdateStatusBanner();

            if (_boundTransport != null && _boundTransport.State == PvPConnectionState.Connected)
            {
                SendMatchConfig();
            }
        }

        /// <summary>Cycles PvP game mode: Standard Clash <-> Full Run Clash.</summary>
        public void CycleGameMode()
        {
            if (!CanModifyMatchRules()) return;
            Rules.Mode = Rules.Mode == PvPGameMode.SimultaneousHearts ? PvPGameMode.FullRunKingdomComparison : PvPGameMode.SimultaneousHearts;
            Plugin.Log?.LogInfo($"[PvPMatch] Game Mode -> {Rules.ModeDisplayName}");
            UpdateStatusBanner();

            if (_boundTransport != null && _boundTransport.State == PvPConnectionState.Connected && _boundTransport.IsHost)
            {
                SendMatchConfig();
            }
        }

        /// <summary>Toggles Tie-Breaker between Draw on Double Win and Both Lose.</summary>
        public void ToggleTieBreaker()
        {
            if (!CanModifyMatchRules()) return;
            Rules.TieBreaker = Rules.TieBreaker == PvPTieBreakerMode.DrawOnDoubleWin
                ? PvPTieBreakerMode.BothLoseOnDoubleWin
                : PvPTieBreakerMode.DrawOnDoubleWin;
            Plugin.Log?.LogInfo($"[PvPMatch] Tie-Breaker -> {Rules.TieBreaker}");
            UpdateStatusBanner();

            if (_boundTransport != null && _boundTransport.State == PvPConnectionState.Connected && _boundTransport.IsHost)
            {
                SendMatchConfig();
            }
        }

        /// <summary>Cycles through all unlocked PvE difficulty tiers (Peasant -> Squire -> Knight -> Lord -> Baron -> Count -> Duke -> Prince -> King).</summary>
        public void CyclePvEDifficulty()
        {
            if (!CanModifyMatchRules()) return;

            // Determine highest unlocked level index on this host client
            int maxDetectedLevel = FallbackDifficultyNames.Length - 1;
            try
            {
                var diffSO = Difficulty.DifficultySO.Instance;
                var levels = diffSO?.Levels;
                if (levels != null && levels.Length > 0)
                {
                    maxDetectedLevel = Math.Min(levels.Length - 1, 8);
                    for (int k = 0; k < levels.Length; k++)
                    {
                        var lvl = levels[k];
                        if (lvl != null && string.Equals(lvl.Name, "Difficulty_King", StringComparison.OrdinalIgnoreCase))
                        {
                            maxDetectedLevel = k;
                            break;
                        }
                    }
                }
            }
            catch { }

            // The index wraps to 0 after the top. With a top of 8, index 8 goes to 0. An index
            // already above the top still lands in range; for example, 10 with a top of 4 gives 11
            // % 5 = 1.
            Rules.PvEDifficultyIndex = (Rules.PvEDifficultyIndex + 1) % (maxDetectedLevel + 1);
            Plugin.Log?.LogInfo($"[PvPMatch] Synced PvE Difficulty -> {this.GetSyncedDifficultyDisplayName()} (index={Rules.PvEDifficultyIndex})");
            UpdateStatusBanner();

            if (_boundTransport != null && _boundTransport.State == PvPConnectionState.Connected && _boundTransport.IsHost)
            {
                SendMatchConfig();
            }
        }

        /// <summary>Resolves the actual Difficulty.DifficultyLevelSO assigned to the synced match PvE difficulty index.</summary>
        public Difficulty.DifficultyLevelSO ResolveSyncedDifficulty()
        {
            try
            {
                var diffSO = Difficulty.DifficultySO.Instance;
                if (diffSO == null) return null;

                var levels = diffSO.Levels;
                if (levels != null && levels.Length > 0)
                {
                    // The index is clamped to the native level count. If GetLevel returns null,
                    // the player's selected difficulty is used, and any exception gives null.
                    int targetIndex = Math.Clamp(Rules.PvEDifficultyIndex, 0, levels.Length - 1);
                    var targetLevel = diffSO.GetLevel(targetIndex);
                    if (targetLevel != null)
                    {
                        return targetLevel;
                    }
                }

                return diffSO.GetSelectedDifficulty();
            }
            catch { return null; }
        }

        /// <summary>Gets a display name for the synced match PvE difficulty level.</summary>
        public string GetSyncedDifficultyDisplayName()
        {
            try
            {
                var targetLevel = ResolveSyncedDifficulty();
                if (targetLevel != null && !string.IsNullOrEmpty(targetLevel.Name))
                {
                    // For example, "Difficulty_Knight" displays as "Knight". An empty result falls
                    // through to the fallback names.
                    var n = targetLevel.Name.Replace("Difficulty_", string.Empty).Trim();
                    if (!string.IsNullOrEmpty(n)) return n;
                }
            }
            catch { }

            // The fallback index is clamped to 0..8 so a synced index outside that range still
            // gets a name.
            int fallbackIndex = Math.Clamp(Rules.PvEDifficultyIndex, 0, FallbackDifficultyNames.Length - 1);
            return FallbackDifficultyNames[fallbackIndex];
        }

        private static readonly string[] FallbackDifficultyNames = { "Peasant", "Squire", "Knight", "Lord", "Baron", "Count", "Duke", "Prince", "King" };

        /// <summary>Sends host MatchConfig to guest so both players share the same rules and seed.</summary>
        public void SendMatchConfig()
        {
            if (_boundTransport == null || _boundTransport.State != PvPConnectionState.Connected)
            {
                return;
            }

            // The armed flag travels with the rules, and the guest copies it on receipt.
            var payload = Rules.Serialize(IsPvPModeArmed);
            _boundTransport.SendText(PvPPacketType.MatchConfig, payload);
        }

        /// <summary>Determines if Start New Game should trigger 1v1 PvP match orchestration.</summary>
        public bool ShouldInterceptNewGame()
        {
            if (!IsPvPModeArmed || _boundTransport == null || _boundTransport.State != PvPConnectionState.Connected)
            {
                return false;
            }
            // SECURITY: reject interception until opponent completes version verification.
            if (!PvPTransportHost.IsOverridden && !SteamPvPManager.Instance.IsVersionVerified)
                return false;
            return true;
        }

        /// <summary>Builds the synthetic multiplayer session and symmetric run metadata so NewRunSettings can pass multiplayer validation checks.</summary>
        public void PrepareSyntheticMultiplayerSession(string localPlayerKingName)
        {
            IsMatchActive = true;
            MatchOutcome = PvPMatchOutcome.None;
            CurrentWaveNumber = 1;
            TurnPhase = PvPTurnPhase.PvEBuilding;
            LocalHearts = Rules.StartingHearts;
            OpponentHearts = Rules.StartingHearts;
            ClashesCompleted = 0;
            LastClashSummary = string.Empty;
            MatchOverReason = string.Empty;
            OpponentWantsRematch = false;
            LocalRequestedRematch = false;
            _clashHistory.Clear();
            LocalReady = false;
            _activeClashSnapshot = null;
            _opponentSnapshotsByWave.Clear();
            _opponentReadyWaves.Clear();
            _localClashReportsByWave.Clear();
            _opponentClashReportsByWave.Clear();
            _resolvedClashWaves.Clear();
            _capturedClashReportForEndWave = null;
            _capturedPvELossForEndWave = false;

            LatestOpponentSnapshotSummary = string.Empty;
            ClashToastTitle = string.Empty;
            ClashToastSubtitle = string.Empty;
            ClashToastTone = 0;
            _clashToastExpiresUtc = System.DateTime.MinValue;
            _hasEnteredGameplayScene = false;
            _loggedExceptionTraces.Clear();

            SuppressPvELifeChange = false;
            BypassTurnGateOnce = false;
            _resumeViaStartBattleButton = false;

            // Reset board manager
            _boardManager.Reset();

            // Setup speed / shop penalty states
            _shopPenalty.Reset();
            _controlOverrides.ResetState();

            // Reset combat guards
            _combatGuards.ResetAll();

            // Reset caste auto aim
            _castleAutoAim.Reset();

            // Stale native statics are cleared before the new session is installed.
            SanitizeNativeGameplayStaticState("PrepareSyntheticMultiplayerSession");

            // Build the synthetic opponent run and install it as the native multiplayer session
            int kingId = ResolveKingIdForName(localPlayerKingName);
            string opponentName = !string.IsNullOrEmpty(_boundTransport?.OpponentName) ? _boundTransport.OpponentName : "Opponent";

            _syntheticOpponentSnapshots = new MultiplayerSystems.MultiplayerGameSnapshots();
            // Until the opponent's king is known, the synthetic opponent uses the local player's
            // king. A null game version falls back to the fixed string below.
            _syntheticOpponentRun = new MultiplayerSystems.MultiplayerRunData
            {
                runId = 999001,
                playerId = SyntheticOpponentPlayerId,
                yearPlayed = 999,
                finalPosition = 1,
                kingId = kingId,
                currentHP = Rules.StartingHearts,
                gameVersion = MultiplayerSystems.MultiplayerManager.GetGameVersion() ?? "9Kings 1.0.4",
                snapshot = _syntheticOpponentSnapshots,
                player = new MultiplayerSystems.PlayerProfileData
                {
                    playerId = SyntheticOpponentPlayerId,
                    username = opponentName
                }
            };

            // The native session constructor takes Il2Cpp arrays: one run and four empty string
            // arrays.
            var runs = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MultiplayerSystems.MultiplayerRunData>(1);
            runs[0] = _syntheticOpponentRun;
            var emptyStrings = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray(0);
            MultiplayerSystems.MultiplayerManager.Session = new MultiplayerSystems.MultiplayerSession(runs, emptyStrings, emptyStrings, emptyStrings, emptyStrings);

            // Disable native run submission and extend the multiplayer stalemate timer for the match
            if (Core.Wave.Options != null)
            {
                // The original native value is saved only once per match. A second
                // PrepareSyntheticMultiplayerSession before EndMatch would otherwise save the
                // already-changed value as the original. The same applies to the stalemate value
                // below.
                if (!_hasSavedDisableSubmitRun)
                {
                    _savedDisableSubmitRun = Core.Wave.Options.DisableMultiplayerSubmitRun;
                    _hasSavedDisableSubmitRun = true;
                }
                Core.Wave.Options.DisableMultiplayerSubmitRun = true;

                if (!_hasSavedStalemateStart)
                {
                    _savedStalemateStartMultiplayer = Core.Wave.Options.StalemateStartMultiplayer;
                    _hasSavedStalemateStart = true;
                }

                Plugin.Log?.LogInfo($"[PvPMatch] Stalemate timers: SP={Core.Wave.Options.StalemateStart:0.0}s, MP(orig)={Core.Wave.Options.StalemateStartMultiplayer:0.0}s -> MP(1v1)={Math.Max(Core.Wave.Options.StalemateStartMultiplayer, 300f):0.0}s");

                // The multiplayer stalemate start is raised to at least 300 seconds and never
                // lowered. For example, 120 becomes 300, while 400 stays 400.
                if (Core.Wave.Options.StalemateStartMultiplayer < 300f)
                {
                    Core.Wave.Options.StalemateStartMultiplayer = 300f;
                }
            }

            UpdateStatusBanner();
            Plugin.Log?.LogInfo($"[PvPMatch] Starting {Rules.ModeDisplayName} vs '{opponentName}' (Diff={GetSyncedDifficultyDisplayName()}, SharedSeed={Rules.SharedSeed}, Hearts={Rules.StartingHearts}, ForceAutoAttack={Rules.ForceAutoAttackOnClash}).");

            // Apply the buffered pre-match handshake
            if (!string.IsNullOrEmpty(_pendingPreMatchOpponentKing))
            {
                string bufferedKing = _pendingPreMatchOpponentKing;
                // The field is cleared before the call so the same name cannot be applied a second
                // time.
                _pendingPreMatchOpponentKing = null;
                HandleOpponentKingSelected(bufferedKing);
            }

            // Buffered ready years move into the live set here. Buffered snapshots are replayed
            // later in OnGameplaySceneStarted, once the scene exists.
            if (_pendingPreMatchReadyWaves.Count > 0)
            {
                foreach (int readyWave in _pendingPreMatchReadyWaves)
                {
                    _opponentReadyWaves.Add(readyWave);
                    Plugin.Log?.LogInfo($"[PvPMatch] Applied buffered pre-match Opponent Ready for Year {readyWave}.");
                }
                _pendingPreMatchReadyWaves.Clear();
            }

            // The local king goes out last, after the synthetic session is installed. A null name
            // is sent as empty, and the receiver ignores empty or whitespace names.
            _boundTransport?.SendText(PvPPacketType.KingSelected, localPlayerKingName ?? string.Empty);
        }

        /// <summary>Called after native NewRunSettings.StartNewGame() to repair start wave states.</summary>
        public void OnStartNewGameFinished()
        {
            if (!IsMatchActive) return;

            if (Core.Wave.Data != null)
            {
                // These run flags are set after StartNewGame, so they hold from wave 1.
                Core.Wave.Data.InvalidateMultiplayerRun = true;
                Core.Wave.Data.DisableWin33 = true;
                Core.Wave.Data.PlayerMaxLives = Rules.StartingHearts;

                Plugin.Log?.LogInfo($"[PvPMatch] StartNewGame complete: IsMultiplayer={Core.Wave.Data.IsMultiplayer}, Seed={Core.Wave.Data.Seed}, Wave={Core.Wave.Data.Wave}, MaxLives={Core.Wave.Data.PlayerMaxLives}, DisableWin33=True");
            }
        }

        /// <summary>Called when native Gameplay scene finishes loading to bootstrap the first battle turn.</summary>
        public void OnGameplaySceneStarted()
        {
            if (!IsMatchActive) return;

            // Sanitized again because the scene load can leave static state from a previous run.
            SanitizeNativeGameplayStaticState("OnGameplaySceneStarted");
            _castleAutoAim.CacheLocalPlayerCastleIfValid();

            // Ensure singleplayer Win-33 is disabled
            if (Core.Wave.Data != null)
            {
                Core.Wave.Data.DisableWin33 = true;
            }

            // Wire local player life UI sync
            SyncLocalPlayerLifeUI();

            // Unlock local hand after battle begins
            try
            {
                var localHand = GameplayInterface.GameplayUI.HandCards;
                if (localHand != null)
                {
                    localHand.ForceHidden = false;
                    localHand.EnableRaycast(true);
                }
            }
            catch { }

            bool isClash = Rules.IsClashWave(1);
            _boardManager.ConfigureWaveMode(isClash, Rules.ForceAutoAttackOnClash, _syntheticOpponentSnapshots);

            TurnPhase = PvPTurnPhase.PvEBuilding;
            CurrentWaveNumber = 1;

            if (!isClash)
            {
                // If this is a PVE build year, spawn the wave
                try
                {
                    // Year 1 enemies are spawned only if none exist yet, so a wave is never
                    // spawned twice.
                    if (Core.Wave.Enemies == null || Core.Wave.Enemies.Count == 0)
                    {
                        Core.Wave.SpawnWave();
                        Plugin.Log?.LogInfo("[PvPMatch] Spawned Year 1 PvE enemy wave cleanly.");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[PvPMatch] Year 1 SpawnWave warning: {ex.Message}");
                }
            }

            // Replay opponent snapshots that were buffered while we were still on the menu.
            if (_pendingPreMatchSnapshotJsons.Count > 0)
            {
                // The buffer is copied and cleared before the replay. HandleOpponentSnapshotPacket
                // can add to this list when no match is active, so iterating the live list could
                // change it mid-loop.
                var buffered = new System.Collections.Generic.List<string>(_pendingPreMatchSnapshotJsons);
                _pendingPreMatchSnapshotJsons.Clear();
                for (int bi = 0; bi < buffered.Count; bi++)
                {
                    Plugin.Log?.LogInfo($"[PvPMatch] Replaying buffered pre-match opponent snapshot {bi + 1}/{buffered.Count}...");
                    HandleOpponentSnapshotPacket(buffered[bi]);
                }
            }

            UpdateStatusBanner();

            try
            {
                // Any of these native reads may throw. If one does, the shorter log below is used.
                Plugin.Log?.LogInfo($"[PvPMatch] Gameplay scene ready. Wave 1 mode={(isClash ? "CLASH" : "PvE Build")}, NextClash=Year {Rules.GetNextClashWave(1)}, WaveData.Wave={Core.Wave.Data?.Wave ?? -1}, GoToNextBlocks={Core.Wave._goToNextWaveBlocks}, AllowNext={Core.Wave.AllowGoToNextWave}, ShowingUI={GameplayInterface.GameplayUI.ShowingUI}, AnyUI={GameplayInterface.GameplayUI.AnyUIActive()}, Enemies={Core.Wave.Enemies?.Count ?? -1}.");
            }
            catch
            {
                Plugin.Log?.LogInfo($"[PvPMatch] Gameplay scene ready. Wave 1 mode={(isClash ? "CLASH" : "PvE Build")}, NextClash=Year {Rules.GetNextClashWave(1)}.");
            }
        }

        /// <summary>Intercepts local Build-To-Battle transition (StartBattle / CurrentWaveStarting).</summary>
        public bool TryHandleBuildToBattleTransition(bool fromStartBattleButton)
        {
            // Returning false lets the native build-to-battle code run and returning true swallows
            // it. Every return below follows that contract, so a new branch must choose
            // deliberately.
            if (!IsMatchActive) return false;
            if (TurnPhase == PvPTurnPhase.MatchOver) return true;
            // LaunchClashCombatNow sets this flag just before it calls StartBattle or
            // BeginNextWaveFromPlacedCard, and those calls re-enter here. Clearing the flag first
            // means that re-entry passes through exactly once and the next click is gated again.
            if (BypassTurnGateOnce)
            {
                BypassTurnGateOnce = false;
                TurnPhase = PvPTurnPhase.ClashInBattle;
                UpdateStatusBanner();
                return false; // Allow native tick to run!
            }

            // While waiting, repeated clicks are swallowed so StartBattle is not started again.
            if (TurnPhase == PvPTurnPhase.ClashWaitingForOpponent)
            {
                // Already waiting; ignore clicks to prevent repeating StartBattle() calls and hanging logic!
                return true;
            }

            // When both sides are ready but the board is not yet prepared, a click starts the
            // battle at once.
            if (TurnPhase == PvPTurnPhase.ClashReadyToStart)
            {
                // Both ready, bypass native delayed invocation and start instantly!
                TurnPhase = PvPTurnPhase.ClashInBattle;
                UpdateStatusBanner();
                return false; // Allow native run
            }

            // Without wave data the next year is 1.
            int nextWave = (Core.Wave.Data != null ? Core.Wave.Data.Wave : 0) + 1;
            CurrentWaveNumber = nextWave;

            if (!Rules.IsClashWave(nextWave))
            {
                // This is a PvE-only year. Let the native code proceed immediately!
                _boardManager.ConfigureWaveMode(false, Rules.ForceAutoAttackOnClash, _syntheticOpponentSnapshots);

                // This stays set through the PvE battle and is cleared in OnWaveCompleted.
                SuppressPvELifeChange = true;
                TurnPhase = PvPTurnPhase.PvEInBattle;
                UpdateStatusBanner();
                Plugin.Log?.LogInfo($"[PvPMatch] Year {nextWave} is a PvE Build year (Next Clash: Year {Rules.GetNextClashWave(nextWave)}). Starting immediately.");
                return false; // Let native code run!
            }

            // Remembers how the Clash was entered so LaunchClashCombatNow can resume the same way.
            _resumeViaStartBattleButton = fromStartBattleButton;
            LocalReady = true;
            // A stale report from an earlier Clash is cleared before this year begins.
            _capturedClashReportForEndWave = null;
            TurnPhase = PvPTurnPhase.ClashWaitingForOpponent;

            // Disable local hand raycasting during Clash combat
            try
            {
                var localHand = GameplayInterface.GameplayUI.HandCards;
                if (localHand != null)
                {
                    localHand.EnableRaycast(false);
                    localHand.Hide();
                }
            }
            catch { }

            Plugin.Log?.LogInfo($"[PvPMatch] === YEAR {nextWave} PVP CLASH === Pausing to swap snapshots & sync Ready...");
            UpdateStatusBanner();

            // Serialize and transmit local kingdom snapshot
            if (SnapshotSerializer.TryCaptureAndSerialize(out var snap, out var json, out var err))
            {
                if (snap.WaveData != null)
                {
                    // The snapshot is stamped with this year and serialized again. The receiver
                    // files it under snap.WaveData.WaveNumber, so without the stamp it could land
                    // under the wrong year.
                    snap.WaveData.WaveNumber = nextWave;
                }
                var wire = SnapshotSerializer.Serialize(snap);
                Plugin.Log?.LogInfo($"[PvPMatch] Sending Clash Year {nextWave} snapshot ({SnapshotSerializer.DescribeSnapshot(snap)}, {wire.Length} chars)");
                _boundTransport?.SendText(PvPPacketType.KingdomSnapshot, wire, true);
            }
            else
            {
                Plugin.Log?.LogError($"[PvPMatch] Failed to capture Clash snapshot: {err}");
            }

            // Send Ready state packet
            _boundTransport?.SendText(PvPPacketType.ReadyState, $"wave={nextWave}");

            // The opponent's Ready and snapshot may already be here, so the sync check runs at
            // once.
            CheckIfClashSyncComplete();
            return true;
        }

        /// <summary>Force start battle immediately, bypassing wait.</summary>
        public void ForceStartBattleNow()
        {
            // Force Start skips the opponent's Ready and snapshot. The board manager may then find
            // no snapshot through ResolveActiveClashSnapshot.
            if (!IsMatchActive || TurnPhase != PvPTurnPhase.ClashWaitingForOpponent) return;
            Plugin.Log?.LogWarning($"[PvPMatch] Force-starting Year {CurrentWaveNumber} Clash (bypassing wait).");
            TurnPhase = PvPTurnPhase.ClashReadyToStart;
            _boardManager.ScheduleClashBoardPreparation();
        }

        /// <summary>Called immediately before Core.Wave.EndWave(). Captures local battle outcome for head-to-head comparison and freezes native multiplayer conversions.</summary>
        public void OnBeforeEndWave()
        {
            if (!IsMatchActive) return;
            // The flag is reset on every end of wave, so a loss from an earlier PvE year cannot
            // leak into this one.
            _capturedPvELossForEndWave = false;

            // Prevent a premature native defeat: keep the native life display at 2 or more while ending the wave.
            try
            {
                // The native life display is kept at 2 or more while the wave ends, so native code
                // never sees a fatal life value. The real count lives in LocalHearts and is pushed
                // back by SyncLocalPlayerLifeUI.
                if (Core.PlayerLife.Instance != null && Core.PlayerLife.Instance.HealthPoints <= 1)
                {
                    Core.PlayerLife.Instance.SetLife(2, true, true);
                }
            }
            catch { }

            if (TurnPhase == PvPTurnPhase.ClashInBattle)
            {
                // The Clash outcome is captured before EndWave runs. OnWaveCompleted reads this
                // value afterwards instead of reading the native wave state again.
                _capturedClashReportForEndWave = BuildLocalClashReport(CurrentWaveNumber);

                // CRITICAL: Clear native multiplayer flags BEFORE EndWave tears down Gameplay UI!
                if (Core.Wave.Data != null && Core.Wave.Data.IsMultiplayer)
                {
                    Core.Wave.Data.IsMultiplayer = false;
                    Plugin.Log?.LogInfo($"[PvPMatch] Clash Year {CurrentWaveNumber} ending -> switched IsMultiplayer=false before EndWave() for clean wave advance & Shop/Build return.");
                }
            }
            else if (TurnPhase == PvPTurnPhase.PvEInBattle)
            {
                // A PvE year counts as lost on a Defeat status. Failing that, it counts as lost
                // when no allies remain while enemies are still alive.
                bool pvELost = Core.Wave.CurrentWaveProperties != null && Core.Wave.CurrentWaveProperties.Status == WaveStatus.Defeat;
                if (!pvELost && Core.Wave.Instance != null)
                {
                    var alliesAlive = Core.Wave.AlliesAlive;
                    var enemiesAlive = Core.Wave.EnemiesAlive;
                    pvELost = alliesAlive <= 0 && enemiesAlive > 0;
                }

                _capturedPvELossForEndWave = pvELost;
                if (pvELost)
                {
                    _shopPenalty.ArmSingleCardRestriction();
                    Plugin.Log?.LogInfo($"[PvPMatch] PvE Build Year {CurrentWaveNumber} LOST -> locking next card shop to 1 random card (no rerolls)!");
                }
            }
        }

        /// <summary>Called after Core.Wave.EndWave() completes. Reconciles synthetic state updates into native life display and handles match completion.</summary>
        public void OnWaveCompleted()
        {
            if (!IsMatchActive) return;

            // Falls back to the native wave, then to 1, when CurrentWaveNumber is 0.
            int completedWave = CurrentWaveNumber > 0 ? CurrentWaveNumber : (Core.Wave.Data != null ? Core.Wave.Data.Wave : 1);
            // A captured report also marks the wave as a Clash, even if TurnPhase has already
            // changed since OnBeforeEndWave.
            bool wasClash = TurnPhase == PvPTurnPhase.ClashInBattle || _capturedClashReportForEndWave != null;

            SuppressPvELifeChange = false;
            try { GameplayInterface.GameplayUI.HandCards?.EnableRaycast(true); } catch { }

            if (wasClash)
            {
                _shopPenalty.ClearWaveRestriction();

                // Restore persistent turret base targeting delegate! (Critical for next clash combat!)
                _castleAutoAim.RestorePlayerBaseAutoAttackDelegate();

                // Remove clash control overrides
                _controlOverrides.RestoreAll();

                // Active clash turn ended (VICTORY or DEFEAT). Submit local battle result for head-to-head ARBITER comparison!
                PvPBattleReport localReport;
                // If OnBeforeEndWave did not capture a report, one is built now from whatever
                // native state is left after EndWave.
                if (_capturedClashReportForEndWave.HasValue)
                {
                    localReport = _capturedClashReportForEndWave.Value;
                }
                else
                {
                    localReport = BuildLocalClashReport(completedWave);
                }
                _capturedClashReportForEndWave = null;

                SubmitLocalClashReport(localReport);
            }
            else
            {
                // PvE Build turn advancement completed. Sync native UI back to clean local heart count.
                SyncLocalPlayerLifeUI();

                // The flag captured before EndWave is combined with the status after it, so a loss
                // is caught if either check sees one.
                bool pvELost = _capturedPvELossForEndWave || (Core.Wave.CurrentWaveProperties != null && Core.Wave.CurrentWaveProperties.Status == WaveStatus.Defeat);
                _capturedPvELossForEndWave = false;

                if (pvELost)
                {
                    _shopPenalty.ArmSingleCardRestriction();
                    _boardManager.MarkLeftoverPvEEnemiesForDespawn();

                    // Show clear PvE Defeat toast with red tone!
                    ShowClashToast($"YEAR {completedWave} PvE DEFEAT - 1 CARD ONLY", $"Shop locked to 1 random card & no rerolls. (Hearts: You {LocalHearts} - {OpponentHearts})", -1, 5.5);
                    Plugin.Log?.LogInfo($"[PvPMatch] PvE Build Year {completedWave} LOST — shop restricted to 1 random card, no rerolls (Hearts: {LocalHearts} vs {OpponentHearts}).");
                }
                else
                {
                    _shopPenalty.ClearWaveRestriction();
                    _boardManager.ClearLeftoverPvEEnemiesFlag();
                    Plugin.Log?.LogInfo($"[PvPMatch] PvE Build Year {completedWave} finished (Hearts: {LocalHearts} vs {OpponentHearts}).");
                }
            }

            // Advance wave number and reset turn gates
            int nextWave = completedWave + 1;
            CurrentWaveNumber = nextWave;

            LocalReady = false;
            _activeClashSnapshot = null;
            _combatGuards.ResetForNewWave();

            // Only the completed year's ready flag and snapshot are dropped. Packets that arrived
            // early for later years are kept.
            _opponentReadyWaves.Remove(completedWave);
            _opponentSnapshotsByWave.Remove(completedWave);

            // Once an outcome is set, the phase stays MatchOver instead of returning to building.
            if (MatchOutcome == PvPMatchOutcome.None)
            {
                TurnPhase = PvPTurnPhase.PvEBuilding;

                // The deferred board cleanup is scheduled only when leaving a Clash into a PvE
                // year. Back-to-back Clash years keep the board.
                if (wasClash && !Rules.IsClashWave(nextWave))
                {
                    _boardManager.ScheduleDeferredMultiplayerBoardCleanup();
                }
            }

            UpdateStatusBanner();
        }

        /// <summary>Called after native CardPlacingView EndWave cleanup finishes. Flushes deferred board cleanup and leftover PvE enemies.</summary>
        public void OnAfterCallEndWaveUIs()
        {
            if (!IsMatchActive) return;

            FlushDeferredMultiplayerBoardCleanup();
            FlushLeftoverPvEEnemiesCleanup("PostPvELossEndWaveUIs");
        }

        /// <summary>Flushes deferred local board cleanup safely on return to PvE Build.</summary>
        public void FlushDeferredMultiplayerBoardCleanup()
        {
            _boardManager.FlushDeferredMultiplayerBoardCleanup(IsMatchActive, CurrentWaveNumber, Rules.IsClashWave(CurrentWaveNumber), Rules.ForceAutoAttackOnClash, _syntheticOpponentSnapshots);
        }

        /// <summary>Despawns local PvE enemies that were not defeated during previous wave simulation.</summary>
        public void FlushLeftoverPvEEnemiesCleanup(string context)
        {
            _boardManager.FlushLeftoverPvEEnemiesCleanup(IsMatchActive, context);
        }

        /// <summary>Called when native NewRunSettings/GameplayInterface.ShowPlacingView() opens the deck hand shop/placing build building bars.</summary>
        public void OnPlacingViewShown()
        {
            if (!IsMatchActive) return;

            // First, immediately flush deferred multiplayer board cleanup!
            FlushDeferredMultiplayerBoardCleanup();

            // Clear the wave's shop restriction
            _shopPenalty.ClearWaveRestriction();
        }

        /// <summary>Called before PlacingView.Next/Auto-return wave advance path runs.</summary>
        public void OnBeforeStartWave()
        {
            if (!IsMatchActive) return;
            _shopPenalty.ClearWaveRestriction();
            _controlOverrides.ResetForNewWave();
            _combatGuards.ResetForNewWave();
            _castleAutoAim.EnsureLocalPlayerCastleInstanceIntact("BeforeStartWave");
        }

        /// <summary>Called when native shop resets wave and regenerates shop store cards.</summary>
        public void OnShopCreateStoreCards(GameplayInterface.GameplayUI_ShopView shop)
        {
            _shopPenalty.OnShopCreateStoreCards(IsMatchActive, shop);
        }

        /// <summary>Called when native Shop view is shown to voice instructional tooltip.</summary>
        public void OnShopShown(GameplayInterface.GameplayUI_ShopView shop)
        {
            _shopPenalty.OnShopShown(IsMatchActive, shop);
        }

        /// <summary>When shop must stay empty (non-clash, pre-resolve), block reroll/dice/free reward flows.</summary>
        public bool ShouldBlockShopReroll(GameplayInterface.GameplayUI_ShopView shop)
        {
            return _shopPenalty.ShouldBlockShopReroll(IsMatchActive, shop);
        }

        /// <summary>Called when native Shop view is hidden to remove tooltip.</summary>
        public void OnShopHidden(GameplayInterface.GameplayUI_ShopView shop)
        {
            _shopPenalty.OnShopHidden(shop);
        }

        /// <summary>Applies clash speed overrides when the native speed view is shown.</summary>
        public void OnChangeSpeedViewShown(Core.GameplayUI_ChangeSpeedView speedView, string source)
        {
            _controlOverrides.OnChangeSpeedViewShown(IsMatchActive, TurnPhase, speedView, source);
        }

        /// <summary>Gate native combat start while a synchronous Clash is pending resolution.</summary>
        public bool ShouldAllowStartCombat(bool instant)
        {
            return _combatGuards.ShouldAllowStartCombat(IsMatchActive, CurrentWaveNumber, instant);
        }

        /// <summary>Freeze singleplayer stalemate/tick-collapse logic during active battles.</summary>
        public bool ShouldAllowStalemateUpdate()
        {
            return _combatGuards.ShouldAllowStalemateUpdate(IsMatchActive);
        }

        /// <summary>Freeze singleplayer stalemate warning clock only during synchronous Clash turns.</summary>
        public bool ShouldAllowStalemateUI()
        {
            return _combatGuards.ShouldAllowStalemateUI(IsMatchActive, CurrentWaveNumber);
        }

        /// <summary>Gates native multiplayer stalemate activation during the match.</summary>
        public bool ShouldAllowStalemateActivation(global::StalemateSystem.StalemateManager manager)
        {
            return _combatGuards.ShouldAllowStalemateActivation(IsMatchActive, CurrentWaveNumber, manager);
        }

        /// <summary>Diagnostic guard against zero-tower infinite battle loops.</summary>
        public void LogStartWaveDiagnostics()
        {
            _combatGuards.LogStartWaveDiagnostics(IsMatchActive, TurnPhase, IsCurrentWaveClash, CurrentWaveNumber);
        }

        /// <summary>Logs per-friendly-turret combat state when Clash battle begins.</summary>
        public void LogClashCombatDiagnostics(bool instant)
        {
            _combatGuards.LogClashCombatDiagnostics(IsMatchActive, TurnPhase, CurrentWaveNumber, instant);
        }

        /// <summary>Logs each ATTACK/ATTACK_OFF call on native castles so nullification/auto-off paths are visible.</summary>
        public void LogCastleAttackEvent(Core.Entities.CastleBase castle)
        {
            _combatGuards.LogCastleAttackEvent(IsMatchActive, TurnPhase, CurrentWaveNumber, castle);
        }

        /// <summary>Logs when native player base targeting changes during the wave.</summary>
        public void LogBaseTargetExposed(Core.Kingdoms.PlayerBase playerBase)
        {
            _combatGuards.LogBaseTargetExposed(IsMatchActive, CurrentWaveNumber, playerBase);
        }

        /// <summary>Applies clash-only red highlights on a single opponent troop at native spawn (no base highlight).</summary>
        public void OnClashTroopStarted(Core.Entities.Troop troop)
        {
            if (IsClashHighlightPhase)
            {
                _boardManager.ApplyEnemyHighlightToTroop(troop);
            }
        }

        /// <summary>
        /// When native base combat flips on during a Clash, applies clash speed and highlights the opponent's units, then forwards to castle auto-aim.
        /// </summary>
        public void OnPlayerBaseCombatOnChanged(Core.Kingdoms.PlayerBase playerBase, bool combatOn)
        {
            if (!IsMatchActive || playerBase == null) return;

            // Both ReadyToStart and InBattle count as Clash. The opponent's base is skipped, so
            // speed and highlights follow the local base.
            var isClashPhase = TurnPhase == PvPTurnPhase.ClashInBattle || TurnPhase == PvPTurnPhase.ClashReadyToStart;
            if (combatOn && isClashPhase && !playerBase._multiplayerEnemyBase)
            {
                _controlOverrides.ApplyClashAutoSpeed(GameplayInterface.GameplayUI.ChangeSpeedView, "CombatOn");
                _boardManager.HighlightActiveClashEnemies();
            }

            _castleAutoAim.OnPlayerBaseCombatOnChanged(playerBase, combatOn, isClashPhase);
        }

        /// <summary>Called when UI (e.g. Pause Menu Quit) intercepts early exit to clean up state and notify opponent.</summary>
        public void PrepareForEarlyExitToMenu(string source)
        {
            if (!IsMatchActive) return;
            Plugin.Log?.LogInfo($"[PvPMatch] Early exit requested via {source} -> switching to singleplayer exit flow.");

            // Notify opponent of forfeit
            if (TurnPhase != PvPTurnPhase.MatchOver && _boundTransport != null && _boundTransport.State == PvPConnectionState.Connected)
            {
                _boundTransport.SendText(PvPPacketType.MatchForfeit, $"wave={CurrentWaveNumber}|source={source}");
            }

            // Clear native multiplayer flag so native code performs standard local Game Over cleanup
            try
            {
                if (Core.Wave.Data != null)
                {
                    // Clearing IsMultiplayer makes native code run the singleplayer game-over
                    // cleanup.
                    Core.Wave.Data.IsMultiplayer = false;
                }
            }
            catch { }

            EndMatch($"Exited early ({source})");
        }

        /// <summary>Routes Quick Restart requests to a clean 1v1 King Selection.</summary>
        public void HandleQuickRestartRequested(string source)
        {
            Plugin.Log?.LogInfo($"[PvPMatch] Quick Restart intercepted via {source} -> routing to clean 1v1 King Selection.");

            // Quick Restart after the match is over becomes a rematch request.
            if (IsMatchActive && TurnPhase == PvPTurnPhase.MatchOver)
            {
                RequestRematchAndGoToKingSelection();
                return;
            }

            if (IsMatchActive)
            {
                PrepareForEarlyExitToMenu(source);
            }
            else
            {
                SanitizeNativeGameplayStaticState(source);
            }

            // EndMatch leaves the armed flag alone. Setting it again makes the next new game start
            // a match.
            IsPvPModeArmed = true;
            LoadSceneSafely("KingSelection", "MainMenu");
        }

        /// <summary>Sends Rematch request to opponent and navigates local player to King Selection.</summary>
        public void RequestRematchAndGoToKingSelection()
        {
            // Read before EndMatch, because EndMatch resets TurnPhase to Idle. The flag keeps the
            // buffers only when leaving a finished match, so king, ready and snapshot packets the
            // opponent sent after Match Over survive into the rematch.
            bool wasMatchOver = TurnPhase == PvPTurnPhase.MatchOver;

            LocalRequestedRematch = true;
            if (_boundTransport != null && _boundTransport.State == PvPConnectionState.Connected)
            {
                _boundTransport.SendText(PvPPacketType.RematchReady, "rematch");

                // Re-roll shared seed for the new run!
                if (_boundTransport.IsHost && Rules.UseSharedSeed)
                {
                    // Only the host rerolls the seed. RerollSharedSeed sends the new config after
                    // RematchReady has gone out.
                    RerollSharedSeed();
                }
            }

            IsPvPModeArmed = true;

            // Clear multiplayer flag before clean scene load
            try
            {
                if (Core.Wave.Data != null)
                {
                    Core.Wave.Data.IsMultiplayer = false;
                }
            }
            catch { }

            EndMatch("Rematch requested (returning to King Selection)", preserveNewRunBuffers: wasMatchOver);
            LoadSceneSafely("KingSelection", "MainMenu");
        }

        /// <summary>Returns to Main Menu after match over, clearing multiplayer state.</summary>
        public void ReturnToMainMenuFromMatchOver()
        {
            bool wasMatchOver = TurnPhase == PvPTurnPhase.MatchOver;
            try
            {
                if (Core.Wave.Data != null)
                {
                    Core.Wave.Data.IsMultiplayer = false;
                }
            }
            catch { }

            EndMatch("Returned to Main Menu from Match Over", preserveNewRunBuffers: wasMatchOver);
            LoadSceneSafely("MainMenu");
        }

        /// <summary>Ends the current 1v1 PvP session and restores normal singleplayer state.</summary>
        public void EndMatch(string reason, bool preserveNewRunBuffers = false)
        {
            if (!IsMatchActive) return;
            Plugin.Log?.LogInfo($"[PvPMatch] Ending 1v1 PvP match: {reason}");

            // Official servers stay blocked for 15 seconds after the match ends.
            // ShouldBlockOfficialServers checks this deadline once IsMatchActive is false.
            _serverShieldCooldownUntilUtc = System.DateTime.UtcNow.AddSeconds(15);

            // CRITICAL: Restore global delegate back to singleplayer on every match exit!
            _castleAutoAim.RestorePlayerBaseAutoAttackDelegate();

            // AUTO-speed clash may persist after combat; remove overrides when leaving the PvP session.
            _controlOverrides.RestoreAll();

            // Remove the synthetic session and restore saved native options
            try
            {
                // The native session is cleared only if it contains the synthetic opponent id. Any
                // other session is left in place.
                var session = MultiplayerSystems.MultiplayerManager.Session;
                if (session != null && session.TryGetDataByPlayerId(SyntheticOpponentPlayerId, out _))
                {
                    MultiplayerSystems.MultiplayerManager.Session = null;
                    Plugin.Log?.LogInfo("[PvP-Safety] Cleared synthetic 1v1 MultiplayerSession on match end.");
                }

                // The saved options are written back and the flags cleared, so the next match
                // saves fresh originals.
                if (_hasSavedDisableSubmitRun && Core.Wave.Options != null)
                {
                    Core.Wave.Options.DisableMultiplayerSubmitRun = _savedDisableSubmitRun;
                    _hasSavedDisableSubmitRun = false;
                }

                if (_hasSavedStalemateStart && Core.Wave.Options != null)
                {
                    Core.Wave.Options.StalemateStartMultiplayer = _savedStalemateStartMultiplayer;
                    _hasSavedStalemateStart = false;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[PvP-Safety] Cleanup warning: {ex.Message}");
            }

            // Hearts, ClashesCompleted and LastClashSummary are kept here.
            // PrepareSyntheticMultiplayerSession resets them.
            IsMatchActive = false;
            MatchOutcome = PvPMatchOutcome.None;
            MatchOverReason = string.Empty;
            OpponentWantsRematch = false;
            LocalRequestedRematch = false;
            _clashHistory.Clear();

            TurnPhase = PvPTurnPhase.Idle;
            CurrentWaveNumber = 0;
            LocalReady = false;
            SuppressPvELifeChange = false;
            _activeClashSnapshot = null;
            _opponentSnapshotsByWave.Clear();
            _opponentReadyWaves.Clear();
            _localClashReportsByWave.Clear();
            _opponentClashReportsByWave.Clear();
            _resolvedClashWaves.Clear();
            _capturedClashReportForEndWave = null;
            _capturedPvELossForEndWave = false;
            _syntheticOpponentRun = null;
            _syntheticOpponentSnapshots = null;
            _hasEnteredGameplayScene = false;
            ClashToastTitle = string.Empty;
            ClashToastSubtitle = string.Empty;
            ClashToastTone = 0;
            _clashToastExpiresUtc = System.DateTime.MinValue;
            BypassTurnGateOnce = false;
            _resumeViaStartBattleButton = false;

            if (!preserveNewRunBuffers)
            {
                ClearPreMatchBuffers();
            }

            // Reset board manager
            _boardManager.Reset();

            // Reset speed / shop penalty states
            _shopPenalty.Reset();
            _controlOverrides.ResetState();

            // Reset combat guards
            _combatGuards.ResetAll();

            // Reset caste auto aim
            _castleAutoAim.Reset();

            // Runs last, after the match state is cleared, so the next native run starts clean.
            SanitizeNativeGameplayStaticState("EndMatch(" + reason + ")");

            UpdateStatusBanner();
        }

        /// <summary>
        /// Clears dirty static singleplayer gameplay state left over from aborted battles, hidden UI queues,
        /// or speed overrides so fresh native runs launch on a completely clean slate.
        /// </summary>
        private static void SanitizeNativeGameplayStaticState(string context)
        {
            try
            {
                // The old values are read first so the log can report what was dirty.
                var goToNextWaveBlocks = Core.Wave._goToNextWaveBlocks;
                var pendingPlacedCardResolution = Core.Wave._pendingPlacedCardResolution;
                var showingUI = GameplayInterface.GameplayUI.ShowingUI;
                var showingEndUIEvents = GameplayInterface.GameplayUI.ShowingEndUIEvents;
                var shopOnScreen = GameplayInterface.GameplayUI_ShopView.OnScreen;
                var queuedEndUIs = GameplayInterface.GameplayUI.m_NextUIs != null ? GameplayInterface.GameplayUI.m_NextUIs.Count : 0;

                Core.Wave._goToNextWaveBlocks = 0;
                Core.Wave._pendingPlacedCardResolution = false;
                Core.Wave._skipWave = false;
                Core.Wave._oneEnteredOnCastleArea = false;
                Core.Wave.m_Chaos66BossDefeatedThisWave = false;
                Core.Wave.CurrentMultiplayerEnemySnapshot = null;

                GameplayInterface.GameplayUI.ShowingUI = false;
                GameplayInterface.GameplayUI.ShowingSingleUI = false;
                GameplayInterface.GameplayUI.ShowingEndUIEvents = false;
                GameplayInterface.GameplayUI.SkipNextUI = false;
                GameplayInterface.GameplayUI.m_ApplyConstructionPitGrant = false;
                GameplayInterface.GameplayUI.m_NextUIs?.Clear();
                GameplayInterface.GameplayUI_ShopView.OnScreen = false;
                GameplayInterface.GameplayUI_DiplomatView.OnScreen = false;
                GameplayInterface.GameplayUI_MerchantView.OnScreen = false;
                GameplayInterface.GameplayUI_PolicyView.OnScreen = false;
                GameplayInterface.GameplayUI_ProphetView.OnScreen = false;
                Core.GameplayUI_PauseMenu.PauseMenuOnScreen = false;

                Core.Card.Selected = null;
                Core.CardUI.IsDragging = false;
                Core.Kingdoms.KingdomAreaManager.UsedAtLeastOneCardThisWave = false;
                Core.Kingdoms.KingdomAreaManager._levelUpRequests?.Clear();
                KingSelectionUI.KingSelection.ForcePlayWithKing = null;
                KingSelectionUI.KingSelection.ForceOpenPerkScreen = false;
                KingSelectionUI.KingSelection.ForceDisableKings = null;
                MultiplayerSystems.MultiplayerManager.m_QueuedQuickRestartKing = new Il2CppSystem.Nullable<Core.CardOwnership>();
                Core.Game.OverrideSpeed = new Il2CppSystem.Nullable<float>();
                UnityEngine.Time.timeScale = 1f;

                // Logs only if at least one watched value was dirty.
                if (goToNextWaveBlocks != 0 || pendingPlacedCardResolution || showingUI || showingEndUIEvents || shopOnScreen || queuedEndUIs > 0)
                {
                    Plugin.Log?.LogInfo($"[PvPMatch] Sanitized dirty native static state ({context}): goToNextWaveBlocks={goToNextWaveBlocks}->0, pendingPlaced={pendingPlacedCardResolution}->false, ShowingUI={showingUI}->false, ShowingEndUIEvents={showingEndUIEvents}->false, ShopOnScreen={shopOnScreen}->false, queuedEndUIs={queuedEndUIs}->0.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[PvPMatch] SanitizeNativeGameplayStaticState({context}) warning: {ex.Message}");
            }
        }

        /// <summary>Loads scene with legacy Core.Scene fallback and safe checks.</summary>
        private static void LoadSceneSafely(string preferredScene, string fallbackScene = null)
        {
            // The time scale is reset first so a paused game does not carry its pause into the new
            // scene.
            try { UnityEngine.Time.timeScale = 1f; } catch { }
            try
            {
                string selected = preferredScene;
                // The fallback scene is used only when the preferred scene is missing and the
                // fallback exists. If loading throws, the fallback is tried once more.
                if (!Core.Scene.Contains(selected) && !string.IsNullOrEmpty(fallbackScene) && Core.Scene.Contains(fallbackScene))
                {
                    selected = fallbackScene;
                }

                Plugin.Log?.LogInfo($"[PvPMatch] Loading scene '{selected}' via Core.Scene.Begin().Load()...");
                Core.Scene.Begin(selected).Load();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[PvPMatch] Failed loading scene '{preferredScene}': {ex.Message}");
                if (!string.IsNullOrEmpty(fallbackScene))
                {
                    try
                    {
                        Core.Scene.Begin(fallbackScene).Load();
                    }
                    catch (Exception fallbackEx)
                    {
                        Plugin.Log?.LogError($"[PvPMatch] Fallback scene '{fallbackScene}' load also failed: {fallbackEx.Message}");
                    }
                }
            }
        }

        /// <summary>Forces native player Life display to match local hearts.</summary>
        private void SyncLocalPlayerLifeUI()
        {
            try
            {
                if (Core.Wave.Data != null)
                {
                    Core.Wave.Data.PlayerMaxLives = Rules.StartingHearts;
                }

                if (Core.PlayerLife.Instance != null)
                {
                    // Suppression is cleared before SetLife so this write is not treated as a
                    // suppressed PvE life change.
                    SuppressPvELifeChange = false;
                    // The display never drops below 1. LocalHearts of 0 shows as 1, and the end of
                    // the match is decided by TryResolveClashArbiterForWave instead.
                    Core.PlayerLife.Instance.SetLife(Math.Max(1, LocalHearts), true, true);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[PvPMatch] SyncLocalPlayerLifeUI warning: {ex.Message}");
            }
        }

        /// <summary>Gathers the current local battle outcome from native Wave properties.</summary>
        private static PvPBattleReport BuildLocalClashReport(int waveNumber)
        {
            var wave = Core.Wave.CurrentWaveProperties;
            string statusText = wave != null ? wave.Status.ToString() : "null";
            int alliesAlive = Core.Wave.Instance != null ? Core.Wave.AlliesAlive : 0;
            int enemiesAlive = Core.Wave.Instance != null ? Core.Wave.EnemiesAlive : 0;
            bool hasPlayerTarget = Core.Wave.PlayerBase != null && Core.Wave.PlayerBase.HasTarget;
            bool hasEnemyBaseTarget = Core.Wave.MultiplayerEnemyBase != null && Core.Wave.MultiplayerEnemyBase.HasTarget;

            bool localWon;
            // A Victory or Defeat status decides the result. Failing that, the local side wins
            // only if allies remain and no enemies do.
            if (wave != null && (wave.Status == WaveStatus.Victory || wave.Status == WaveStatus.Defeat))
            {
                localWon = wave.Status == WaveStatus.Victory;
            }
            else
            {
                localWon = alliesAlive > 0 && enemiesAlive <= 0;
            }

            // The native BattleDuration is used when it is positive. Otherwise
            // CurrentBattleDuration is used, and 0 when there is no wave instance.
            float duration = (wave != null && wave.BattleDuration > 0f)
                ? wave.BattleDuration
                : (Core.Wave.Instance != null ? Core.Wave.CurrentBattleDuration : 0f);

            var localTotalUnits = Core.Wave.Instance != null ? Core.Wave.TotalAllies : 0;

            Plugin.Log?.LogInfo(
                $"[PvPMatch] Clash Y{waveNumber} Outcome Snapshot: WaveStatus={statusText}, " +
                $"AlliesAlive={alliesAlive}, EnemiesAlive={enemiesAlive}, " +
                $"BaseTargets=P:{hasPlayerTarget}/E:{hasEnemyBaseTarget}, Dur={duration:0.00}s -> localWon={localWon}");

            return new PvPBattleReport(waveNumber, localWon, duration, alliesAlive, localTotalUnits);
        }

        /// <summary>Sends the current local battle report to the peer and updates local UI.</summary>
        private void SubmitLocalClashReport(PvPBattleReport report)
        {
            // The report is stored before it is sent. If the opponent's report for this year is
            // already here, the call below resolves it at once.
            _localClashReportsByWave[report.Wave] = report;

            string opponentName = !string.IsNullOrEmpty(_boundTransport?.OpponentName) ? _boundTransport.OpponentName : "Opponent";
            ShowClashToast(
                report.Won
                    ? $"CLASH YEAR {report.Wave}: YOU DEFENDED! ({report.DurationSeconds:0.0}s)"
                    : $"CLASH YEAR {report.Wave}: YOUR CASTLE FELL! ({report.DurationSeconds:0.0}s)",
                $"Waiting for {opponentName}'s Clash result...",
                report.Won ? 1 : -1,
                8.0);

            Plugin.Log?.LogInfo($"[PvPMatch] Local Clash Y{report.Wave} finished: {report.Serialize()}");

            _boundTransport?.SendText(PvPPacketType.BattleResult, report.Serialize());

            TryResolveClashArbiterForWave(report.Wave);
        }

        /// <summary>Sets the toast notification shown on the UI for a duration.</summary>
        private void ShowClashToast(string title, string subtitle, int tone, double durationSeconds)
        {
            ClashToastTitle = title ?? string.Empty;
            ClashToastSubtitle = subtitle ?? string.Empty;
            ClashToastTone = tone;
            _clashToastExpiresUtc = System.DateTime.UtcNow.AddSeconds(durationSeconds);
        }

        /// <summary>Checks whether any local clash report for an earlier Clash Year is still waiting on an opponent report.</summary>
        private bool HasUnresolvedEarlierClash(int targetWave, out int unresolvedWave)
        {
            // This returns the first unresolved earlier year found. Dictionary order is
            // unspecified, so with several candidates any one of them may be reported.
            foreach (var entry in _localClashReportsByWave)
            {
                if (entry.Key < targetWave && !_resolvedClashWaves.Contains(entry.Key))
                {
                    unresolvedWave = entry.Key;
                    return true;
                }
            }

            unresolvedWave = 0;
            return false;
        }

        /// <summary>Resolves a Clash Year once both the local and the opponent report are present.</summary>
        private void TryResolveClashArbiterForWave(int wave)
        {
            if (_resolvedClashWaves.Contains(wave))
            {
                return;
            }

            if (!_localClashReportsByWave.TryGetValue(wave, out var localReport) || !_opponentClashReportsByWave.TryGetValue(wave, out var opponentReport))
            {
                return;
            }

            // The wave is marked resolved and both reports are removed before any hearts change. A
            // duplicate or late BattleResult for this year therefore returns at the check above
            // and can never take hearts twice.
            _resolvedClashWaves.Add(wave);
            _localClashReportsByWave.Remove(wave);
            _opponentClashReportsByWave.Remove(wave);
            _capturedClashReportForEndWave = null;

            var resolution = PvPRoundArbiter.Resolve(localReport, opponentReport, LocalHearts, OpponentHearts, Rules.TieBreaker);
            // Hearts are clamped at 0. For example, 1 heart with a delta of -2 gives 0, not -1.
            LocalHearts = Math.Max(0, LocalHearts + resolution.LocalHeartDelta);
            OpponentHearts = Math.Max(0, OpponentHearts + resolution.OpponentHeartDelta);
            ClashesCompleted++;
            LastClashSummary = resolution.Summary;
            _clashHistory.Add(new ClashHistoryEntry(wave, localReport.Won, opponentReport.Won, localReport.DurationSeconds, opponentReport.DurationSeconds, LocalHearts, OpponentHearts, resolution.Summary));

            if (_syntheticOpponentRun != null)
            {
                // The native run HP is kept at 1 or more, even when OpponentHearts is 0.
                _syntheticOpponentRun.currentHP = Math.Max(1, OpponentHearts);
            }

            SyncLocalPlayerLifeUI();

            Plugin.Log?.LogInfo($"[PvPMatch] ARBITER: {resolution.Summary} | Score: You {LocalHearts} - {OpponentHearts} Opponent (Clashes={ClashesCompleted})");

            string opponentName = !string.IsNullOrEmpty(_boundTransport?.OpponentName) ? _boundTransport.OpponentName : "Opponent";
            string localText = localReport.Won ? $"Defended ({localReport.DurationSeconds:0.0}s)" : $"Fell ({localReport.DurationSeconds:0.0}s)";
            string opponentText = opponentReport.Won ? $"Defended ({opponentReport.DurationSeconds:0.0}s)" : $"Fell ({opponentReport.DurationSeconds:0.0}s)";
            // Tone is -1 when only the local side lost hearts and 1 when only the opponent did.
            // Any other case gives 2, which covers both losing hearts or neither.
            int tone = resolution.LocalHeartDelta < 0 && resolution.OpponentHeartDelta == 0
                ? -1
                : (resolution.OpponentHeartDelta < 0 && resolution.LocalHeartDelta == 0 ? 1 : 2);

            ShowClashToast(resolution.Summary.ToUpperInvariant(), $"Hearts: You {LocalHearts} - {OpponentHearts} {opponentName}  |  You: {localText}  |  {opponentName}: {opponentText}", tone, 7.0);

            // The match ends as soon as either side reaches 0 hearts, and the higher count wins.
            // For example, 0 against 2 is a Defeat, and 0 against 0 is a Draw.
            if (LocalHearts <= 0 || OpponentHearts <= 0)
            {
                PvPMatchOutcome outcome;
                string reason;
                if (LocalHearts > OpponentHearts)
                {
                    outcome = PvPMatchOutcome.Victory;
                    reason = $"{opponentName} ran out of Hearts on Year {wave}!";
                }
                else if (OpponentHearts > LocalHearts)
                {
                    outcome = PvPMatchOutcome.Defeat;
                    reason = $"Your kingdom ran out of Hearts on Year {wave}.";
                }
                else
                {
                    outcome = PvPMatchOutcome.Draw;
                    reason = $"Both kingdoms fell simultaneously on Year {wave}!";
                }

                TriggerMatchOver(outcome, reason);
            }

            UpdateStatusBanner();

            // Resolving an earlier year may release a later Clash that CheckIfClashSyncComplete
            // held back. Re-checking here lets that later Clash start without waiting for another
            // packet.
            if (MatchOutcome == PvPMatchOutcome.None && TurnPhase == PvPTurnPhase.ClashWaitingForOpponent)
            {
                CheckIfClashSyncComplete();
            }
        }

        /// <summary>Transitions current 1v1 PvP match to MatchOver with a winner outcome and plays native victory/defeat SFX.</summary>
        private void TriggerMatchOver(PvPMatchOutcome outcome, string reason)
        {
            // Safe to call more than once. The pre-match buffers are cleared so packets from
            // before Match Over are not replayed into a rematch.
            if (TurnPhase == PvPTurnPhase.MatchOver) return;

            TurnPhase = PvPTurnPhase.MatchOver;
            MatchOutcome = outcome;
            MatchOverReason = reason ?? string.Empty;
            // The last Clash toast is expired at once so it does not cover the Match Over screen.
            _clashToastExpiresUtc = System.DateTime.MinValue;
            ClearPreMatchBuffers();

            Plugin.Log?.LogInfo($"[PvPMatch] === MATCH OVER: {MatchOutcome} ({MatchOverReason}) | Final: You {LocalHearts} - {OpponentHearts} Opp ===");
            PlayMatchOverSfx(outcome);
            UpdateStatusBanner();
        }

        /// <summary>Plays native end UI SFX and confetti for the match outcome.</summary>
        private static void PlayMatchOverSfx(PvPMatchOutcome outcome)
        {
            try
            {
                var endUI = GameplayInterface.GameplayUI.EndUI;
                if (endUI != null)
                {
                    if (outcome == PvPMatchOutcome.Victory && endUI.confettiParticles != null)
                    {
                        endUI.confettiParticles.Play();
                    }

                    // Only Defeat uses the lose sound; Victory and Draw both use the win sound.
                    // The wave clips below are used when EndUI or its clip is missing.
                    UnityEngine.AudioClip endClip = outcome == PvPMatchOutcome.Defeat ? endUI.loseSFX : endUI.winSFX;
                    if (endClip != null)
                    {
                        Core.Audio.Play(Core.Audio.UI(endClip));
                        return;
                    }
                }

                if (Core.Wave.Instance == null)
                {
                    return;
                }

                UnityEngine.AudioClip waveClip = outcome == PvPMatchOutcome.Defeat ? Core.Wave.WaveLoseSFX : Core.Wave.Instance.m_WaveVictorySFX;
                if (waveClip != null)
                {
                    Core.Audio.Play(Core.Audio.UI(waveClip));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[PvPMatch] MatchOver SFX warning: {ex.Message}");
            }
        }

        /// <summary>Rebinds transport event handlers when the active transport changes.</summary>
        private void RebindTransport(IPvPTransport transport)
        {
            // The old transport's handlers are removed before the new ones are added, so events
            // from a replaced transport never reach this controller.
            if (_boundTransport != null)
            {
                _boundTransport.OnOpponentJoined -= HandleOpponentJoined;
                _boundTransport.OnOpponentLeft -= HandleOpponentLeft;
                _boundTransport.OnPacketReceived -= HandlePacketReceived;
            }

            _boundTransport = transport;

            if (_boundTransport != null)
            {
                _boundTransport.OnOpponentJoined += HandleOpponentJoined;
                _boundTransport.OnOpponentLeft += HandleOpponentLeft;
                _boundTransport.OnPacketReceived += HandlePacketReceived;

                // A transport that is already connected when bound is handled as if the opponent
                // had just joined.
                if (_boundTransport.State == PvPConnectionState.Connected)
                {
                    OnConnectedToPeer();
                }
            }
        }

        private void HandleOpponentJoined(ulong opponentId, string opponentName)
        {
            OnConnectedToPeer();
        }

        private void OnConnectedToPeer()
        {
            // A new peer clears the pre-match buffers and arms PvP mode. Only the host pushes
            // MatchConfig.
            ClearPreMatchBuffers();
            IsPvPModeArmed = true;
            if (_boundTransport.IsHost)
            {
                SendMatchConfig();
            }
            UpdateStatusBanner();
        }

        /// <summary>Handles opponent disconnection during active 1v1 match.</summary>
        private void HandleOpponentLeft(ulong opponentId)
        {
            ClearPreMatchBuffers();

            Plugin.Log?.LogWarning("[PvPMatch] Opponent disconnected.");
            // A disconnect does not end the match. The banner here lasts until the next
            // UpdateStatusBanner call replaces it.
            if (TurnPhase == PvPTurnPhase.ClashWaitingForOpponent)
            {
                StatusBanner = "Opponent disconnected during Clash! Click 'Force Start' to continue.";
            }
        }

        /// <summary>Routes inbound transport packets to PvP state handlers.</summary>
        private void HandlePacketReceived(PvPPacket packet)
        {
            // SECURITY: only process authenticated packets after strict peer version verification.
            if (!PvPTransportHost.IsOverridden && !SteamPvPManager.Instance.IsVersionVerified)
            {
                // Every packet type is dropped until the peer's version is verified, unless the
                // transport is overridden.
                Plugin.Log?.LogWarning($"[PvPMatch] Ignored {packet.Type} from unverified peer.");
                return;
            }

            switch (packet.Type)
            {
                case PvPPacketType.MatchConfig:
                    // MatchConfig is applied only on the guest side, so the host's rules and seed
                    // win.
                    if (_boundTransport != null && _boundTransport.IsHost)
                    {
                        Plugin.Log?.LogWarning("[PvPMatch] Ignored MatchConfig sent by Guest (Host is authoritative).");
                        return;
                    }
                    // When the payload carries no arm flag, the local arm state is kept.
                    Rules.ApplyFromWire(packet.GetPayloadAsUtf8(), out var peerArm);
                    if (peerArm.HasValue)
                    {
                        IsPvPModeArmed = peerArm.Value;
                    }
                    Plugin.Log?.LogInfo($"[PvPMatch] Synced MatchConfig: {Rules.ModeDisplayName}, Diff={this.GetSyncedDifficultyDisplayName()}, Seed={Rules.SharedSeed}, Hearts={Rules.StartingHearts}");
                    UpdateStatusBanner();
                    break;

                case PvPPacketType.KingSelected:
                    HandleOpponentKingSelected(packet.GetPayloadAsUtf8());
                    break;

                case PvPPacketType.ReadyState:
                    HandleOpponentReadyPacket(packet.GetPayloadAsUtf8());
                    break;

                case PvPPacketType.KingdomSnapshot:
                    HandleOpponentSnapshotPacket(packet.GetPayloadAsUtf8());
                    break;

                case PvPPacketType.BattleResult:
                    if (!IsMatchActive) break;
                    // Reports are accepted only for years 1 to 999 and durations of 0 to 3600
                    // seconds. A newer report for an unresolved year replaces the stored one, and
                    // one for an already resolved year is ignored by
                    // TryResolveClashArbiterForWave.
                    if (PvPBattleReport.TryParse(packet.GetPayloadAsUtf8(), out var oppReport)
                        && oppReport.Wave >= 1 && oppReport.Wave <= 999
                        && oppReport.DurationSeconds >= 0f && oppReport.DurationSeconds <= 3600f)
                    {
                        _opponentClashReportsByWave[oppReport.Wave] = oppReport;
                        Plugin.Log?.LogInfo($"[PvPMatch] Received opponent Clash result: {oppReport.Serialize()}");
                        TryResolveClashArbiterForWave(oppReport.Wave);
                    }
                    else
                    {
                        Plugin.Log?.LogWarning("[PvPMatch] Dropped malformed or out-of-range BattleResult packet.");
                    }
                    break;

                case PvPPacketType.MatchForfeit:
                    if (!IsMatchActive || TurnPhase == PvPTurnPhase.MatchOver) break;
                    {
                        string opponentName = !string.IsNullOrEmpty(_boundTransport?.OpponentName) ? _boundTransport.OpponentName : "Opponent";
                        Plugin.Log?.LogInfo("[PvPMatch] Opponent forfeited -> awarding Victory!");
                        // The opponent's hearts are set to 0 so the banner and the final log show
                        // the forfeit as a heart loss.
                        OpponentHearts = 0;
                        TriggerMatchOver(PvPMatchOutcome.Victory, opponentName + " forfeited the match!");
                    }
                    break;

                case PvPPacketType.RematchReady:
                    // A rematch request counts only on the Match Over screen. Outside it, the
                    // packet is ignored.
                    if (IsMatchActive && TurnPhase == PvPTurnPhase.MatchOver)
                    {
                        OpponentWantsRematch = true;
                        Plugin.Log?.LogInfo("[PvPMatch] Opponent requested a Rematch!");
                        UpdateStatusBanner();
                    }
                    break;
            }
        }

        private void ClearPreMatchBuffers()
        {
            _pendingPreMatchOpponentKing = null;
            _pendingPreMatchReadyWaves.Clear();
            _pendingPreMatchSnapshotJsons.Clear();
        }

        /// <summary>Handles opponent faction selection over transport (pre-run and mid-run).</summary>
        private void HandleOpponentKingSelected(string kingName)
        {
            if (string.IsNullOrWhiteSpace(kingName))
            {
                return;
            }

            // Trimmed before the length check. Names over 64 characters are dropped.
            kingName = kingName.Trim();

            // SECURITY: king name payloads are short native name IDs.
            if (kingName.Length > 64)
            {
                Plugin.Log?.LogWarning("[PvPMatch] Dropped oversized KingSelected packet.");
                return;
            }

            // While no run is active, or the match is over, a king name marks the opponent's next
            // run. Any ready or snapshot packets buffered earlier belonged to a previous run and
            // are dropped. Nothing is buffered unless PvP mode is armed.
            if (!IsMatchActive || TurnPhase == PvPTurnPhase.MatchOver || _syntheticOpponentRun == null)
            {
                if (IsPvPModeArmed)
                {
                    // Fresh PvP session pre-match — buffer handshake
                    _pendingPreMatchReadyWaves.Clear();
                    _pendingPreMatchSnapshotJsons.Clear();
                    _pendingPreMatchOpponentKing = kingName;
                    Plugin.Log?.LogInfo($"[PvPMatch] Buffered pre-match opponent king -> {kingName}");
                }
                return;
            }

            int kingId = ResolveKingIdForName(kingName);
            // An unmatched name also resolves to 1.
            if (kingId >= 0)
            {
                _syntheticOpponentRun.kingId = kingId;
                Plugin.Log?.LogInfo($"[PvPMatch] Updated opponent king -> {kingName} (kingId={kingId})");
            }
        }

        /// <summary>Parses a "wave=N" entry from a '|'-separated payload, accepting only years 1 to 999.</summary>
        private static bool TryParseValidWaveFromPayload(string payload, out int wave)
        {
            wave = 0;
            // Payloads over 128 characters are rejected before splitting.
            if (string.IsNullOrWhiteSpace(payload) || payload.Length > 128)
            {
                return false;
            }

            foreach (string part in payload.Split('|'))
            {
                int eq = part.IndexOf('=');
                // Parts without '=' are skipped, and so are parts whose '=' comes first, which
                // would leave an empty key.
                if (eq <= 0)
                {
                    continue;
                }

                string key = part.Substring(0, eq).Trim();
                string value = part.Substring(eq + 1).Trim();
                // The first valid wave key wins. For example, "wave=7|source=x" gives 7, while
                // "wave=0|wave=3" skips the 0 and gives 3.
                if (string.Equals(key, "wave", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out int parsed) && parsed >= 1 && parsed <= 999)
                {
                    wave = parsed;
                    return true;
                }
            }

            return false;
        }

        /// <summary>Handles opponent ready signal for a specific Clash year (ignores stale packets and drops invalid wave numbers/malformed payloads).</summary>
        private void HandleOpponentReadyPacket(string payload)
        {
            if (!TryParseValidWaveFromPayload(payload, out int wave))
            {
                Plugin.Log?.LogWarning("[PvPMatch] Dropped malformed or out-of-range ReadyState packet.");
                return;
            }

            // If we're not inside an active battle, this is likely a stale delayed packet from the previous aborted match
            if (!IsMatchActive || TurnPhase == PvPTurnPhase.MatchOver)
            {
                // Ready packets are buffered only after a king name was buffered, so packets from
                // a finished match are not kept. The set holds at most 8 distinct years, and
                // duplicate years do not count toward that cap.
                if (IsPvPModeArmed && !string.IsNullOrEmpty(_pendingPreMatchOpponentKing) && _pendingPreMatchReadyWaves.Count < 8)
                {
                    _pendingPreMatchReadyWaves.Add(wave);
                    Plugin.Log?.LogInfo($"[PvPMatch] Buffered pre-match Opponent Ready (Year {wave}).");
                }
                else
                {
                    Plugin.Log?.LogInfo($"[PvPMatch] Ignored stale ReadyState (Year {wave}) while no new opponent run has started.");
                }
                return;
            }

            _opponentReadyWaves.Add(wave);
            Plugin.Log?.LogInfo($"[PvPMatch] Opponent Ready received (Year {wave}).");

            UpdateStatusBanner();
            CheckIfClashSyncComplete();
        }

        /// <summary>Handles incoming synchronous board snapshot from the opponent (validates peer sync metadata & drops invalid json).</summary>
        private void HandleOpponentSnapshotPacket(string json)
        {
            // The limit of 524288 characters is 512 × 1024. Anything longer is dropped before
            // parsing.
            if (string.IsNullOrWhiteSpace(json) || json.Length > 524288)
            {
                Plugin.Log?.LogWarning("[PvPMatch] Dropped empty or oversized opponent snapshot packet.");
                return;
            }

            // Validation runs before buffering, so the pre-match queue only ever holds snapshots
            // that already passed TryDeserializeAndValidate.
            if (!SnapshotSerializer.TryDeserializeAndValidate(json, out var snapshot, out var err))
            {
                Plugin.Log?.LogWarning($"[PvPMatch] Rejected invalid opponent snapshot: {err}");
                return;
            }

            // Buffer pre-match inbound handshake if we're still on Main Menu
            if (!IsMatchActive || TurnPhase == PvPTurnPhase.MatchOver)
            {
                if (IsPvPModeArmed && !string.IsNullOrEmpty(_pendingPreMatchOpponentKing))
                {
                    // The snapshot buffer keeps the newest 4. With 4 queued, a fifth drops the
                    // oldest, so the queue stays in arrival order when it is replayed.
                    if (_pendingPreMatchSnapshotJsons.Count >= 4)
                    {
                        _pendingPreMatchSnapshotJsons.RemoveAt(0);
                    }

                    _pendingPreMatchSnapshotJsons.Add(json);
                    Plugin.Log?.LogInfo($"[PvPMatch] Buffered validated pre-match opponent snapshot ({json.Length} chars; queued={_pendingPreMatchSnapshotJsons.Count}).");
                }
                else
                {
                    Plugin.Log?.LogInfo("[PvPMatch] Ignored stale KingdomSnapshot while no new opponent run has started.");
                }
                return;
            }

            InjectOpponentSnapshot(snapshot);
            CheckIfClashSyncComplete();
        }

        /// <summary>Stores the opponent's kingdom snapshot for a specific wave year.</summary>
        private void InjectOpponentSnapshot(global::Gameplay.GameSnapshot snapshot)
        {
            // The snapshot's own year is used when it is above 0; otherwise the current year, at
            // least 1. It is written back so the stored key and the snapshot agree, and a later
            // snapshot for the same year replaces the earlier one.
            int snapshotWave = (snapshot.WaveData != null && snapshot.WaveData.WaveNumber > 0) ? snapshot.WaveData.WaveNumber : Math.Max(1, CurrentWaveNumber);
            if (snapshot.WaveData != null)
            {
                snapshot.WaveData.WaveNumber = snapshotWave;
            }
            _opponentSnapshotsByWave[snapshotWave] = snapshot;

            LatestOpponentSnapshotSummary = SnapshotSerializer.DescribeSnapshot(snapshot);

            // Sync synthetic opponent run king from snapshot
            if (_syntheticOpponentRun != null)
            {
                // A king named in the snapshot overrides the one set from the KingSelected packet.
                var kingFromSnapshot = snapshot.Kings?.PlayerKing;
                if (!string.IsNullOrEmpty(kingFromSnapshot))
                {
                    int kingId = ResolveKingIdForName(kingFromSnapshot);
                    if (kingId >= 0)
                    {
                        _syntheticOpponentRun.kingId = kingId;
                    }
                }
            }

            Plugin.Log?.LogInfo($"[PvPMatch] Stored opponent snapshot for Clash Year {snapshotWave}: {LatestOpponentSnapshotSummary}");
            UpdateStatusBanner();
        }

        /// <summary>Returns the frozen opponent snapshot for the current Clash Year.</summary>
        private global::Gameplay.GameSnapshot ResolveActiveClashSnapshot()
        {
            // The snapshot is latched on first lookup and stays fixed for the rest of the year.
            // OnWaveCompleted and EndMatch clear it.
            if (_activeClashSnapshot == null && _opponentSnapshotsByWave.TryGetValue(CurrentWaveNumber, out var s))
            {
                _activeClashSnapshot = s;
            }
            return _activeClashSnapshot;
        }

        /// <summary>Checks if both players are Ready for the current Clash Year and schedules the board preparation.</summary>
        private void CheckIfClashSyncComplete()
        {
            if (!IsMatchActive || TurnPhase != PvPTurnPhase.ClashWaitingForOpponent) return;

            int wave = CurrentWaveNumber;
            // A later Clash never starts while an earlier year still lacks the opponent's result.
            // This keeps the hearts applied in year order even when one side plays ahead.
            if (HasUnresolvedEarlierClash(wave, out int stalledWave))
            {
                Plugin.Log?.LogInfo($"[PvPMatch] Holding Clash Year {wave} until opponent finishes earlier Clash Year {stalledWave}...");
                UpdateStatusBanner();
                return;
            }

            // A Clash starts only when the local side is ready, the opponent sent Ready for this
            // year, and a snapshot for this year is stored.
            if (LocalReady && _opponentReadyWaves.Contains(wave) && _opponentSnapshotsByWave.TryGetValue(wave, out var activeSnap) && activeSnap != null)
            {
                _activeClashSnapshot = activeSnap;
                LatestOpponentSnapshotSummary = SnapshotSerializer.DescribeSnapshot(activeSnap);
                Plugin.Log?.LogInfo($"[PvPMatch] Both players READY for Year {wave} CLASH! Rebuilding opponent board...");

                TurnPhase = PvPTurnPhase.ClashReadyToStart;
                _boardManager.ScheduleClashBoardPreparation();
                UpdateStatusBanner();
            }
        }

        /// <summary>Injects opponent frozen snapshot and launches synchronous Clash combat.</summary>
        private void LaunchClashCombatNow()
        {
            if (!IsMatchActive || Core.Wave.Instance == null) return;

            try
            {
                _castleAutoAim.EnsureLocalPlayerCastleInstanceIntact("LaunchClashCombat");

                // Force multiplayer board ground/env props Visible for Clash combat!
                ClashBoardManager.SetMultiplayerBoardVisible(true);

                // Mark bypass gate so native tick passes through
                BypassTurnGateOnce = true;
                // The phase is set before the native start call, because that call re-enters
                // TryHandleBuildToBattleTransition.
                TurnPhase = PvPTurnPhase.ClashInBattle;
                UpdateStatusBanner();

                // Combat resumes the same way the player entered it, through the Start Battle
                // button or through a placed card.
                if (_resumeViaStartBattleButton && GameplayInterface.GameplayUI.PlacingView != null)
                {
                    GameplayInterface.GameplayUI.PlacingView.StartBattle();
                }
                else
                {
                    Core.Wave.BeginNextWaveFromPlacedCard();
                }
            }
            catch (Exception ex)
            {
                // Restore false on failure
                BypassTurnGateOnce = false;
                Plugin.Log?.LogError($"[PvPMatch] Failed to launch Clash combat: {ex}");
            }
        }

        /// <summary>Recomputes the status banner string based on current phase.</summary>
        private void UpdateStatusBanner()
        {
            string opponentName = !string.IsNullOrEmpty(_boundTransport?.OpponentName) ? _boundTransport.OpponentName : "Opponent";

            if (!IsMatchActive)
            {
                StatusBanner = string.Empty;
                return;
            }

            string heartsLabel = $"Hearts {LocalHearts}-{OpponentHearts}";
            // The "OT " prefix shows from year 33 on.
            string prefix = CurrentWaveNumber >= 33 ? "OT " : string.Empty;

            switch (TurnPhase)
            {
                case PvPTurnPhase.MatchOver:
                    StatusBanner = $"1v1 {MatchOutcome.ToString().ToUpperInvariant()}  |  {LocalHearts}-{OpponentHearts}";
                    break;
                case PvPTurnPhase.PvEBuilding:
                case PvPTurnPhase.PvEInBattle:
                    int nextClashWave = Rules.GetNextClashWave(CurrentWaveNumber);
                    // When the next Clash year is the current year, the banner shows "CLASH
                    // NEXT!".
                    string nextClashText = nextClashWave == CurrentWaveNumber ? "CLASH NEXT!" : $"Clash Y{nextClashWave}";
                    StatusBanner = $"{prefix}{heartsLabel}  |  {nextClashText}";
                    break;
                case PvPTurnPhase.ClashWaitingForOpponent:
                    if (HasUnresolvedEarlierClash(CurrentWaveNumber, out int stalledWave))
                    {
                        StatusBanner = $"{prefix}Y{CurrentWaveNumber} Clash  |  Waiting ({opponentName} Y{stalledWave})";
                    }
                    else
                    {
                        string opponentStatus = OpponentReady ? "Syncing..." : "Building...";
                        StatusBanner = $"{prefix}Y{CurrentWaveNumber} Clash  |  {opponentName}: {opponentStatus}";
                    }
                    break;
                case PvPTurnPhase.ClashReadyToStart:
                case PvPTurnPhase.ClashInBattle:
                    StatusBanner = $"{prefix}Y{CurrentWaveNumber} vs {opponentName}  |  {heartsLabel}";
                    break;
            }
        }

        /// <summary>Maps a King name to its MultiplayerSystems king Id.</summary>
        private static int ResolveKingIdForName(string kingName)
        {
            // Empty names resolve to 1.
            if (string.IsNullOrEmpty(kingName)) return 1; // Fallback King_01

            // Iterate through known King integer IDs to resolve matching .Owner enumeration dynamically
            int[] candidateKingIds = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 16, 32, 64, 128, 256 };
            // Candidate ids are tried in list order and the first match wins. The third test
            // matches substrings of the Owner text, so a short name can fit several kings and the
            // order decides. Ids that throw are skipped.
            Core.Entities.KingSo king = null;
            foreach (var candidateKingId in candidateKingIds)
            {
                try
                {
                    if (MultiplayerSystems.MultiplayerManager.TryResolveKing(candidateKingId, ref king) && king != null)
                    {
                        // Compare against object name, king name or Owner enum string
                        if (string.Equals(((UnityEngine.Object)king).name, kingName, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(king.name, kingName, StringComparison.OrdinalIgnoreCase) ||
                            king.Owner.ToString().IndexOf(kingName, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return candidateKingId;
                        }
                    }
                }
                catch { }
            }
            // An unmatched name resolves to 1, the same as an empty name.
            return 1;
        }
    }
}
