/*
 * Turns an opponent snapshot into a live Clash board and hands control back to the caller once
 * that board has settled. A caller schedules preparation, then calls Update every frame. Update
 * moves through up to three stages in order: clearing an occupied enemy board, waiting until its
 * despawn is finished, and rebuilding from the snapshot through Wave.SpawnWave. It then polls
 * until the rebuilt plots are populated and steady, or a time budget runs out. The pending flags,
 * expected counts and deadlines link these stages across frames. After launch, each opponent troop
 * gets a ring child object whose sprite is generated once in code.
 */
using System;
using Core;
using Core.Entities;
using Core.Kingdoms;
using Gameplay;
using UnityEngine;
using MultiplayerSystems;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Il2CppSystem.Collections.Generic;

namespace _9_Kings_Mod.Gameplay;

/// <summary>
/// Orchestrates the Clash board lifecycle (overclaim prep, despawn polling, map rebuild,
/// board readiness polling, multiplayer board cleanup) plus the per-troop enemy highlight
/// (foot ring) pipeline. Long-lived state (timings, counters, lazily-built sprite) lives
/// here; the per-frame state machines (PollOldBoardDespawnBeforeRebuild,
/// PollClashBoardReadiness) are pumped via Update().
/// </summary>
internal sealed class ClashBoardManager
{
    /// <summary>
    /// Around each board clear, the castle helper caches the local castle and checks it again
    /// afterwards. The control overrides enforce auto-attack on entering Clash, and the combat
    /// guards log wave integrity after a post-Clash cleanup.
    /// </summary>
    private readonly ClashCastleAutoAim _castleAutoAim;
    private readonly ClashControlOverrides _controlOverrides;
    private readonly ClashCombatGuards _combatGuards;

    /// <summary>
    /// Set by ScheduleClashBoardPreparation and consumed at the top of the next Update, so
    /// preparation runs at most once per schedule.
    /// </summary>
    private bool _pendingPrepareClashOnNextUpdate;
    /// <summary>
    /// While true, each Update calls PollOldBoardDespawnBeforeRebuild. _oldBoardDespawnClearFrames
    /// counts consecutive settled frames and drops to zero on any unsettled one.
    /// </summary>
    private bool _waitingForOldBoardDespawn;
    private int _oldBoardDespawnClearFrames;
    /// <summary>
    /// The expected plot and troop totals are recomputed from the snapshot on every rebuild, and
    /// readiness is measured against them. _stableReadyFrames counts consecutive qualifying polls.
    /// </summary>
    private bool _waitingForClashBoardReady;
    private int _expectedClashPlots;
    private int _expectedTotalTroopQuantity;
    private int _stableReadyFrames;
    /// <summary>
    /// Set by ScheduleDeferredMultiplayerBoardCleanup and consumed by
    /// FlushDeferredMultiplayerBoardCleanup. PrepareClashBoardForLaunch also clears it, so a
    /// cleanup still queued cannot wipe the board being built.
    /// </summary>
    private bool _pendingClearMultiplayerBoard;
    /// <summary>
    /// Read and cleared by FlushLeftoverPvEEnemiesCleanup. An early return there for an inactive
    /// match leaves it set.
    /// </summary>
    private bool _pendingDespawnLeftoverPvEEnemies;

    // PvP enemy mob highlight (foot ring). The ring is parented into the troop's own
    // Transform, so it follows the troop for its entire lifetime without per-frame work.
    // Its sortingLayer matches the troop's body renderer and its sortingOrder sits one
    // below it. The sprite is baked once and reused across every troop.
    private const string FootRingChildName = "PvPEnemyFootRing";
    /// <summary>
    /// Gates both highlight methods. Setting it to false only stops new rings, because nothing here
    /// removes rings that are already attached.
    /// </summary>
    public bool EnemyHighlightEnabled { get; set; } = true;
    private Sprite _enemyFootRingSprite;
    private bool _loggedRingSampleOnce;

    /// <summary>
    /// These deadlines are only meaningful after BeginMultiplayerMapRebuild sets them. The
    /// readiness poll compares UtcNow against the minimum wait and the timeout.
    /// </summary>
    private DateTime _clashBoardPrepStartedUtc = DateTime.MinValue;
    private DateTime _clashBoardMinWaitUtc = DateTime.MinValue;
    private DateTime _clashBoardTimeoutUtc = DateTime.MinValue;
    /// <summary>
    /// The -1 sentinel can never equal a real entity count, which is zero or more, so the first
    /// poll after a rebuild never counts as stable.
    /// </summary>
    private int _lastPolledEnemyEntities = -1;

    public ClashBoardManager(
        ClashCastleAutoAim castleAutoAim,
        ClashControlOverrides controlOverrides,
        ClashCombatGuards combatGuards)
    {
        _castleAutoAim = castleAutoAim;
        _controlOverrides = controlOverrides;
        _combatGuards = combatGuards;
    }

    /// <summary>
    /// Only the stage flags and stability counters are cleared here. The expected counts and
    /// deadlines are left as they are, because every rebuild overwrites them before the readiness
    /// poll uses them. The sprite and the highlight setting are kept.
    /// </summary>
    public void Reset()
    {
        _pendingPrepareClashOnNextUpdate = false;
        _waitingForOldBoardDespawn = false;
        _oldBoardDespawnClearFrames = 0;
        _waitingForClashBoardReady = false;
        _lastPolledEnemyEntities = -1;
        _stableReadyFrames = 0;
        _pendingClearMultiplayerBoard = false;
        _pendingDespawnLeftoverPvEEnemies = false;
    }

    // The board preparation runs on the next Update call.
    public void ScheduleClashBoardPreparation() => _pendingPrepareClashOnNextUpdate = true;

    public void ScheduleDeferredMultiplayerBoardCleanup() => _pendingClearMultiplayerBoard = true;

    public void MarkLeftoverPvEEnemiesForDespawn() => _pendingDespawnLeftoverPvEEnemies = true;

    public void ClearLeftoverPvEEnemiesFlag() => _pendingDespawnLeftoverPvEEnemies = false;

    /// <summary>
    /// The stages run in a fixed order within one call. A preparation that starts a despawn wait is
    /// polled in the same frame. A rebuild that starts readiness polling is also checked in that
    /// frame, but that check returns at once because of the 250 ms minimum wait.
    /// onBoardReadyToLaunch fires when the board is ready, when it times out, or when preparation
    /// or rebuilding throws.
    /// </summary>
    public void Update(
        bool isMatchActive,
        int currentWaveNumber,
        bool forceAutoAttackOnClash,
        MultiplayerGameSnapshots syntheticOpponentSnapshots,
        Func<GameSnapshot> getActiveClashSnapshot,
        Action onBoardReadyToLaunch,
        Action onStatusChanged)
    {
        if (_pendingPrepareClashOnNextUpdate)
        {
            _pendingPrepareClashOnNextUpdate = false;
            PrepareClashBoardForLaunch(isMatchActive, currentWaveNumber, forceAutoAttackOnClash, syntheticOpponentSnapshots, getActiveClashSnapshot, onBoardReadyToLaunch, onStatusChanged);
        }

        if (_waitingForOldBoardDespawn)
            PollOldBoardDespawnBeforeRebuild(isMatchActive, currentWaveNumber, forceAutoAttackOnClash, syntheticOpponentSnapshots, getActiveClashSnapshot, onBoardReadyToLaunch, onStatusChanged);

        if (_waitingForClashBoardReady)
            PollClashBoardReadiness(onBoardReadyToLaunch);
    }

    // Leaving Clash clears any leftover opponent board first. Both modes set
    // WaveData.IsMultiplayer and the multiplayer board's visibility; Clash also
    // enforces auto-attack.
    public void ConfigureWaveMode(bool isClash, bool forceAutoAttackOnClash, MultiplayerGameSnapshots syntheticOpponentSnapshots)
    {
        // The clear runs only when leaving Clash and some opponent area or snapshot is still
        // present, and it runs before the mode flag flips and before the board is hidden.
        if (!isClash && (HasAnyPlacedMultiplayerEnemyArea() || Core.Wave.CurrentMultiplayerEnemySnapshot != null))
            ClearMultiplayerBoard(syntheticOpponentSnapshots);

        // If Wave.Data is null, the flag is skipped, but visibility and auto-attack are still
        // applied.
        if (Core.Wave.Data != null)
            Core.Wave.Data.IsMultiplayer = isClash;

        SetMultiplayerBoardVisible(isClash);

        if (isClash)
            _controlOverrides.EnforceAutoAttackForClash(forceAutoAttackOnClash);
    }

    // The PvP snapshot-stomp guard: a queued post-effects cleanup that wakes up after
    // PrepareClashBoardForLaunch has already populated the next round's board is a
    // no-op (Clash is still the active mode).
    public void FlushDeferredMultiplayerBoardCleanup(bool isMatchActive, int currentWaveNumber, bool isCurrentWaveClash, bool forceAutoAttackOnClash, MultiplayerGameSnapshots syntheticOpponentSnapshots)
    {
        // Both an active match and a pending request are needed. The flag is cleared before the
        // mode check, so one schedule produces at most one cleanup.
        if (!isMatchActive || !_pendingClearMultiplayerBoard)
            return;
        _pendingClearMultiplayerBoard = false;

        if (!isCurrentWaveClash)
        {
            Plugin.Log?.LogInfo($"[PvPMatch] Post-effects cleanup: clearing & hiding Clash board for Year {currentWaveNumber} PvE Build.");
            ConfigureWaveMode(false, forceAutoAttackOnClash, syntheticOpponentSnapshots);
            _combatGuards.LogWaveIntegrity("PostClashCleanup");
        }
        // else: Clash already began the next round — leave the populated board alone.
    }

    /// <summary>
    /// A despawn runs when it was explicitly requested, or when the context is exactly
    /// "PreClashSpawnWave" and Wave.Enemies is non-empty. Any other context needs the flag.
    /// </summary>
    public void FlushLeftoverPvEEnemiesCleanup(bool isMatchActive, string context)
    {
        if (!isMatchActive || Core.Wave.Instance == null)
            return;

        var shouldDespawn = _pendingDespawnLeftoverPvEEnemies
            || (context == "PreClashSpawnWave" && Core.Wave.Enemies != null && Core.Wave.Enemies.Count > 0);
        // The request is consumed even when the later counts turn out to be zero.
        _pendingDespawnLeftoverPvEEnemies = false;

        if (!shouldDespawn)
            return;

        try
        {
            var enemyCount = Core.Wave.Enemies != null ? Core.Wave.Enemies.Count : 0;
            var alive = Core.Wave.EnemiesAlive;
            // Either count is enough. For example, an empty Enemies list with EnemiesAlive of 3
            // still triggers the despawn.
            if (enemyCount > 0 || alive > 0)
            {
                Plugin.Log?.LogInfo($"[PvPMatch] Despawning leftover PvE enemies ({context}: Enemies={enemyCount}, Alive={alive}).");
                // ProcessDespawn runs straight after DespawnWaveEnemies so that the despawn is
                // processed now, not left for a later frame.
                Core.Wave.Instance.DespawnWaveEnemies();
                Core.Wave.ProcessDespawn();
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[PvPMatch] FlushLeftoverPvEEnemiesCleanup({context}) warning: {ex.Message}");
        }
    }

    // Looks at the live game state: if any multiplayer-enemy area is still placed
    // (or still holds plot entities or skeletons), the old board must be despawned
    // before rebuilding.
    public static bool HasAnyPlacedMultiplayerEnemyArea()
    {
        // Static and stateless: it reads only the area array, and a null array counts as an empty
        // board.
        var areas = Core.Kingdoms.KingdomAreaManager.multiplayerEnemyAreas;
        if (areas == null)
            return false;

        for (var i = 0; i < areas.Length; i++)
        {
            var area = areas[i];
            if (area == null)
                continue;
            // This is the same occupancy test that ClearMultiplayerBoard uses to decide which
            // areas get ClearInternal.
            if (area.HasPlaced || (area.InPlot != null && area.InPlot.Count > 0) || (area.Skeletons != null && area.Skeletons.Count > 0))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Any exception is logged as a warning and skips the remaining steps, so the board may be only
    /// partly cleared.
    /// </summary>
    public void ClearMultiplayerBoard(MultiplayerGameSnapshots syntheticOpponentSnapshots)
    {
        try
        {
            if (Core.Wave.Instance == null)
                return;

            _castleAutoAim.CacheLocalPlayerCastleIfValid();

            var areas = Core.Kingdoms.KingdomAreaManager.multiplayerEnemyAreas;
            if (areas != null)
            {
                for (var i = 0; i < areas.Length; i++)
                {
                    var area = areas[i];
                    if (area == null)
                        continue;
                    // After this loop, every non-null area object is active, even areas that held
                    // nothing.
                    if (!area.gameObject.activeSelf) area.gameObject.SetActive(true);

                    // Pending troop spawns are cancelled on every area, but ClearInternal runs
                    // only on areas that are occupied.
                    area.CancelPendingTroopSpawns();
                    if (area.HasPlaced || (area.InPlot != null && area.InPlot.Count > 0) || (area.Skeletons != null && area.Skeletons.Count > 0))
                        area.ClearInternal(false, false, false);
                }
            }

            Core.TrapperTrapsManager.ReleaseMultiplayerEnemyTraps();
            Core.Wave.MultiplayerEnemyWallsRepresentation?.Clear(false);

            // The enemy base's attack delegates, target and timers are nulled or zeroed, so no
            // attack logic from the previous opponent carries into the next board.
            var enemyBase = Core.Wave.MultiplayerEnemyBase;
            if (enemyBase != null)
            {
                enemyBase._canAttack = null;
                enemyBase._attackFunction = null;
                enemyBase._autoAttackPosition = null;
                enemyBase._getAttackCircleRadius = null;
                enemyBase._targetArea = null;
                enemyBase._lastAttackTime = 0f;
                enemyBase._nextAttackTime = 0f;
                enemyBase.TakingDamage = false;
                enemyBase.forceAutoAttack = false;
            }

            var warlord = Core.Wave.MultiplayerEnemyWarlordManager;
            if (warlord != null)
            {
                warlord.HideBanner();
                warlord._canAttack = null;
                warlord._attackFunction = null;
                warlord._autoAttackPosition = null;
                warlord._getAttackCircleRadius = null;
            }

            // Both the live snapshot and the synthetic snapshot collection are emptied, so no
            // earlier opponent data remains for the next rebuild.
            Core.Wave.CurrentMultiplayerEnemySnapshot = null;
            if (syntheticOpponentSnapshots != null)
            {
                syntheticOpponentSnapshots.Clear();
                syntheticOpponentSnapshots.FinalSnapshot = null;
            }

            _castleAutoAim.EnsureLocalPlayerCastleInstanceIntact("PostClearMultiplayerBoard");
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[PvPMatch] ClearMultiplayerBoard warning: {ex.Message}");
        }
    }

    // Toggles the multiplayer map, the opponent life visual and the opponent walls
    // when entering/leaving Clash.
    public static void SetMultiplayerBoardVisible(bool visible)
    {
        // Each object is toggled only if it exists. One missing piece does not stop the others,
        // and a null Wave instance skips all of them.
        try
        {
            if (Core.Wave.Instance == null)
                return;

            if (Core.Wave.MultiplayerMap != null)
                Core.Wave.MultiplayerMap.SetActive(visible);

            if (Core.Wave.MultiplayerEnemyLifeVisual != null)
                Core.Wave.MultiplayerEnemyLifeVisual.gameObject.SetActive(visible);

            if (Core.Wave.MultiplayerEnemyWallsRepresentation != null)
                Core.Wave.MultiplayerEnemyWallsRepresentation.gameObject.SetActive(visible);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[PvPMatch] SetMultiplayerBoardVisible({visible}) warning: {ex.Message}");
        }
    }

    private void PrepareClashBoardForLaunch(
        bool isMatchActive,
        int currentWaveNumber,
        bool forceAutoAttackOnClash,
        MultiplayerGameSnapshots syntheticOpponentSnapshots,
        Func<GameSnapshot> getActiveClashSnapshot,
        Action onBoardReadyToLaunch,
        Action onStatusChanged)
    {
        if (!isMatchActive || Core.Wave.Instance == null)
            return;

        try
        {
            // A cleanup deferred from the previous round is dropped here so it cannot fire after
            // this board is rebuilt.
            _pendingClearMultiplayerBoard = false;

            // Reading KingdomAreaManager.multiplayerEnemyAreas directly is the
            // authoritative "is the board full?" signal in every combination of round state.
            if (HasAnyPlacedMultiplayerEnemyArea())
            {
                Plugin.Log?.LogInfo("[PvPMatch] Previous enemy plots still present — clearing & draining despawn before Clash rebuild.");
                ClearMultiplayerBoard(syntheticOpponentSnapshots);

                // Drain the despawn queue, then wait in PollOldBoardDespawnBeforeRebuild
                // until the old board is gone before rebuilding.
                Core.Wave.ProcessDespawn();

                _waitingForOldBoardDespawn = true;
                _oldBoardDespawnClearFrames = 0;
                return;
            }

            // The snapshot getter is called only at rebuild time. A rebuild delayed by a despawn
            // therefore uses whatever snapshot is current when the despawn settles.
            BeginMultiplayerMapRebuild(currentWaveNumber, forceAutoAttackOnClash, syntheticOpponentSnapshots, getActiveClashSnapshot(), onBoardReadyToLaunch, onStatusChanged);
        }
        catch (Exception ex)
        {
            // On failure the launch callback still fires, so the caller goes on to combat instead
            // of waiting forever.
            Plugin.Log?.LogError($"[PvPMatch] Failed to prepare Clash board: {ex}");
            onBoardReadyToLaunch?.Invoke();
        }
    }

    // Waits for a real despawn-done signal before re-spawning the multiplayer enemy board.
    // Required: TWO consecutive frames with no despawn in progress where
    // HasAnyPlacedMultiplayerEnemyArea returns false.
    private void PollOldBoardDespawnBeforeRebuild(
        bool isMatchActive,
        int currentWaveNumber,
        bool forceAutoAttackOnClash,
        MultiplayerGameSnapshots syntheticOpponentSnapshots,
        Func<GameSnapshot> getActiveClashSnapshot,
        Action onBoardReadyToLaunch,
        Action onStatusChanged)
    {
        // If the match ends or the Wave instance disappears, the wait is abandoned without a
        // rebuild and without a launch callback.
        if (!isMatchActive || Core.Wave.Instance == null)
        {
            _waitingForOldBoardDespawn = false;
            return;
        }

        try
        {
            if (Core.Wave.Despawning)
            {
                // Keep the despawn machine pumping.
                Core.Wave.ProcessDespawn();
                _oldBoardDespawnClearFrames = 0;
                return;
            }

            if (HasAnyPlacedMultiplayerEnemyArea())
            {
                // Wait for everything to settle to zero before rebuilding.
                _oldBoardDespawnClearFrames = 0;
                return;
            }

            // For example, frame one settled sets the count to 1 and returns, and frame two
            // settled reaches 2 and rebuilds. A despawning or occupied frame in between restarts
            // the count.
            _oldBoardDespawnClearFrames++;
            // Two consecutive zero-area frames before the rebuild.
            if (_oldBoardDespawnClearFrames < 2)
                return;

            _waitingForOldBoardDespawn = false;
            BeginMultiplayerMapRebuild(currentWaveNumber, forceAutoAttackOnClash, syntheticOpponentSnapshots, getActiveClashSnapshot(), onBoardReadyToLaunch, onStatusChanged);
        }
        catch (Exception ex)
        {
            // If the poll throws, the wait ends and the rebuild is still attempted with a fresh
            // snapshot.
            _waitingForOldBoardDespawn = false;
            Plugin.Log?.LogError($"[PvPMatch] PollOldBoardDespawnBeforeRebuild failed: {ex}");
            BeginMultiplayerMapRebuild(currentWaveNumber, forceAutoAttackOnClash, syntheticOpponentSnapshots, getActiveClashSnapshot(), onBoardReadyToLaunch, onStatusChanged);
        }
    }

    // Shared rebuild body. Kept separate from PrepareClashBoardForLaunch so the poller can
    // call it after the despawn has settled, without going through the "fast path" check
    // again (which would spin right back into the old-board-still-present branch).
    private void BeginMultiplayerMapRebuild(
        int currentWaveNumber,
        bool forceAutoAttackOnClash,
        MultiplayerGameSnapshots syntheticOpponentSnapshots,
        GameSnapshot snap,
        Action onBoardReadyToLaunch,
        Action onStatusChanged)
    {
        try
        {
            // With isClash true, ConfigureWaveMode never clears the board. It only sets the mode,
            // shows the board and enforces auto-attack.
            ConfigureWaveMode(true, forceAutoAttackOnClash, syntheticOpponentSnapshots);

            // Only areas with a placed card count as plots, and only positive troop quantities are
            // added. For example, areas of (card A, 10), (card B, 0) and (no card) give 2 plots
            // and 10 troops.
            _expectedClashPlots = 0;
            _expectedTotalTroopQuantity = 0;
            if (snap?.Areas != null)
            {
                for (var i = 0; i < snap.Areas.Count; i++)
                {
                    var a = snap.Areas[i];
                    if (a == null) continue;
                    if (!string.IsNullOrEmpty(a.PlacedCardName))
                    {
                        _expectedClashPlots++;
                        if (a.TroopQuantity > 0)
                            _expectedTotalTroopQuantity += a.TroopQuantity;
                    }
                }
            }

            // With a null snapshot, nothing is spawned and the expected counts stay zero, so
            // readiness depends only on stable frames or the timeout.
            if (snap != null)
            {
                if (syntheticOpponentSnapshots != null)
                {
                    syntheticOpponentSnapshots.Clear();
                    syntheticOpponentSnapshots.Add(snap);
                    syntheticOpponentSnapshots.FinalSnapshot = snap;
                }

                Core.Wave.CurrentMultiplayerEnemySnapshot = null;

                Plugin.Log?.LogInfo($"[PvPMatch] Calling Wave.SpawnWave() for Clash Year {currentWaveNumber} with fresh snapshot...");
                Core.Wave.SpawnWave();
            }

            // The timeout budget grows with board size and is clamped between 6 and 25 seconds.
            // For example, 10 plots and 200 troops give 6 + 4 + 4 = 14 s, while 48 plots alone
            // give 25.2 s, which is clamped to 25.
            var budget = Math.Clamp(6.0 + (_expectedClashPlots * 0.4) + (_expectedTotalTroopQuantity * 0.02), 6.0, 25.0);
            var now = DateTime.UtcNow;
            _clashBoardPrepStartedUtc = now;
            // No readiness check runs during the first 250 ms after spawning.
            _clashBoardMinWaitUtc = now.AddMilliseconds(250);
            _clashBoardTimeoutUtc = now.AddSeconds(budget);
            _lastPolledEnemyEntities = -1;
            _stableReadyFrames = 0;
            _waitingForClashBoardReady = true;

            // onStatusChanged fires only when the rebuild succeeds. The failure path calls
            // onBoardReadyToLaunch instead.
            onStatusChanged?.Invoke();
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogError($"[PvPMatch] BeginMultiplayerMapRebuild failed: {ex}");
            onBoardReadyToLaunch?.Invoke();
        }
    }

    private void PollClashBoardReadiness(Action onBoardReadyToLaunch)
    {
        var now = DateTime.UtcNow;
        if (now < _clashBoardMinWaitUtc)
            return;

        var areasPopulated = 0;
        var areasWithEntities = 0;
        var troopSquadsExpected = 0;
        var troopSquadsMet = 0;
        var plotEntities = 0;

        try
        {
            var areas = Core.Kingdoms.KingdomAreaManager.multiplayerEnemyAreas;
            if (areas != null)
            {
                for (var i = 0; i < areas.Length; i++)
                {
                    var area = areas[i];
                    // Only placed areas are counted. areasWithEntities tracks how many of them
                    // already hold at least one entity.
                    if (area == null || !area.HasPlaced) continue;

                    areasPopulated++;
                    var inPlot = area.InPlot != null ? area.InPlot.Count : 0;
                    plotEntities += inPlot;
                    if (inPlot > 0) areasWithEntities++;

                    if (area.IsTroop)
                    {
                        troopSquadsExpected++;
                        // A troop area needs at least one entity even if its target is zero or
                        // less. For example, a target of 5 with 4 in the plot is not met.
                        var expected = Math.Max(1, area.TargetPhysicalTroopCount);
                        if (inPlot >= expected) troopSquadsMet++;
                    }
                }
            }
        }
        catch
        {
            // Defensive against transient Il2Cpp null-handle reads during rebuild.
        }

        // A null Wave.Data counts as stable. Otherwise enemy spawning, ally-area spawning and
        // despawning must all be idle.
        var waveDataStable = Core.Wave.Data == null
            || (!Core.Wave.Data.SpawningEnemies && Core.Wave.Data.AreasSpawningAllies == 0 && !Core.Wave.Despawning);

        var allPlotsBuilt = areasPopulated >= _expectedClashPlots;
        var allTroopsAliveInPlot = allPlotsBuilt
            && areasWithEntities >= _expectedClashPlots
            && troopSquadsMet >= troopSquadsExpected
            && waveDataStable;

        // The count rises only when every condition holds and the entity total has not changed.
        // For example, polls seeing 12, 12 and 12 give 0, 1 and 2, so readiness needs at least
        // three qualifying polls in a row.
        if (allTroopsAliveInPlot && plotEntities == _lastPolledEnemyEntities)
            _stableReadyFrames++;
        else
            _stableReadyFrames = 0;

        _lastPolledEnemyEntities = plotEntities;

        var ready = allTroopsAliveInPlot && _stableReadyFrames >= 2;
        // A timeout launches the same way as readiness does, and the log marks it TIMEOUT.
        var timedOut = now >= _clashBoardTimeoutUtc;

        if (!ready && !timedOut)
            return;

        // The flag is cleared before highlighting and the callback, so later Update calls do not
        // poll or launch again.
        _waitingForClashBoardReady = false;
        var elapsedMs = (int)(now - _clashBoardPrepStartedUtc).TotalMilliseconds;
        var enemyCount = Core.Wave.Enemies != null ? Core.Wave.Enemies.Count : -1;
        Plugin.Log?.LogInfo($"[PvPMatch] Opponent Clash board {(ready ? "READY" : "TIMEOUT")} in {elapsedMs}ms "
            + $"(plots={areasPopulated}/{_expectedClashPlots}, populated={areasWithEntities}/{_expectedClashPlots}, "
            + $"troopSquads={troopSquadsMet}/{troopSquadsExpected}, plotEnts={plotEntities}, Wave.Enemies={enemyCount}) -> launching combat!");

        // Give the freshly spawned opponent clash army the PvP foot ring.
        HighlightActiveClashEnemies();

        onBoardReadyToLaunch?.Invoke();
    }

    /// <summary>
    /// Both Wave.Enemies and each placed area's plot contents are scanned. A troop found in both
    /// gets only one ring, because the second attempt sees the existing child and returns false, so
    /// the logged count covers new rings only.
    /// </summary>
    public void HighlightActiveClashEnemies()
    {
        if (!EnemyHighlightEnabled)
            return;

        var highlighted = 0;
        try
        {
            var enemies = Core.Wave.Enemies;
            if (enemies != null)
            {
                for (var i = 0; i < enemies.Count; i++)
                {
                    // TryCast yields null for entries that are not Troop, and those entries are
                    // skipped.
                    var troop = enemies[i]?.TryCast<Troop>();
                    if (troop != null && troop.IsMultiplayerEnemy && ApplyEnemyHighlightToTroop(troop))
                        highlighted++;
                }
            }

            var areas = Core.Kingdoms.KingdomAreaManager.multiplayerEnemyAreas;
            if (areas != null)
            {
                for (var i = 0; i < areas.Length; i++)
                {
                    var area = areas[i];
                    if (area == null || !area.HasPlaced || area.InPlot == null)
                        continue;

                    for (var j = 0; j < area.InPlot.Count; j++)
                    {
                        var t = area.InPlot[j]?.TryCast<Troop>();
                        if (t != null && t.IsMultiplayerEnemy && ApplyEnemyHighlightToTroop(t))
                            highlighted++;
                    }
                }
            }

            if (highlighted > 0)
                Plugin.Log?.LogInfo($"[PvPMatch] Attached crimson foot ring to {highlighted} opponent troop(s).");
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[PvPMatch] HighlightActiveClashEnemies warning: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns true only when a new ring is created. It returns false when highlighting is
    /// disabled, the troop is not an opponent, a ring is already present, the sprite is
    /// unavailable, or anything throws.
    /// </summary>
    public bool ApplyEnemyHighlightToTroop(Troop troop)
    {
        if (!EnemyHighlightEnabled || troop == null || !troop.IsMultiplayerEnemy)
            return false;

        try
        {
            var root = troop.transform;
            if (root == null)
                return false;
            // Find checks only direct children by name, which is enough because the ring is always
            // parented directly to the troop root.
            if (root.Find(FootRingChildName) != null)
                return false;

            EnsureFootRingSprite();
            if (_enemyFootRingSprite == null)
                return false;

            // The body renderer is the first entry in m_Renderers that has a sprite. Otherwise it
            // is the first SpriteRenderer in the children, inactive ones included. A failure in
            // this lookup leaves the defaults below in place.
            SpriteRenderer troopBodyRenderer = null;
            try
            {
                if (troop.m_Renderers != null && troop.m_Renderers.Count > 0)
                {
                    for (var r = 0; r < troop.m_Renderers.Count; r++)
                    {
                        if (troop.m_Renderers[r] != null && troop.m_Renderers[r].sprite != null)
                        {
                            troopBodyRenderer = troop.m_Renderers[r];
                            break;
                        }
                    }
                }
                if (troopBodyRenderer == null)
                    troopBodyRenderer = troop.GetComponentInChildren<SpriteRenderer>(true);
            }
            catch { }

            // These defaults apply when no body renderer is found: width 0.72, a small offset
            // below the origin, sorting layer 0 and order -1.
            var widthX = 0.72f;
            var footLocalY = -0.04f;
            var sortingLayerID = 0;
            var sortingOrder = -1;

            if (troopBodyRenderer != null)
            {
                sortingLayerID = troopBodyRenderer.sortingLayerID;
                sortingOrder = troopBodyRenderer.sortingOrder - 1;
                if (troopBodyRenderer.sprite != null)
                {
                    var bodyBoundsLocal = troopBodyRenderer.sprite.bounds;
                    // The width follows the body sprite's bounds and is clamped. For example,
                    // width 1.0 gives 1.1, width 0.3 gives 0.33 and is raised to 0.48, and width
                    // 2.0 gives 2.2 and is cut to 1.85. The ring sits just above the sprite's
                    // lowest edge.
                    widthX = Mathf.Clamp(bodyBoundsLocal.size.x * 1.1f, 0.48f, 1.85f);
                    footLocalY = bodyBoundsLocal.min.y + 0.03f;
                }
            }

            var ringGo = new GameObject(FootRingChildName);
            // With worldPositionStays false, the local position, rotation and scale below are
            // applied in the troop's own space.
            ringGo.transform.SetParent(root, false);
            ringGo.transform.localPosition = new Vector3(0f, footLocalY, 0f);
            ringGo.transform.localRotation = Quaternion.identity;
            // At 32 pixels per unit, the 32x16 sprite measures 1 x 0.5 units, so this scale gives
            // a ring widthX wide and widthX / 2 tall.
            ringGo.transform.localScale = new Vector3(widthX, widthX, 1f);

            var ringSr = ringGo.AddComponent<SpriteRenderer>();
            ringSr.sprite = _enemyFootRingSprite;
            // A white tint leaves the texture's colours and alpha unchanged.
            ringSr.color = Color.white;
            ringSr.sortingLayerID = sortingLayerID;
            ringSr.sortingOrder = sortingOrder;

            if (!_loggedRingSampleOnce)
            {
                _loggedRingSampleOnce = true;
                Plugin.Log?.LogInfo($"[PvPMatch] Sample Enemy Foot Ring: troop={troop.name}, width={widthX:0.00}, footY={footLocalY:0.00}, "
                    + $"sortingLayer={sortingLayerID}, sortingOrder={sortingOrder}.");
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The sprite is built on the first call only, and every troop shares it afterwards.
    /// </summary>
    private void EnsureFootRingSprite()
    {
        if (_enemyFootRingSprite != null)
            return;

        // 32x16 elliptical ring: vivid red band, dark maroon outer halo, faint red inner
        // glow, transparent interior and exterior.
        var tex = new Texture2D(32, 16, TextureFormat.RGBA32, false);
        // Point filtering keeps hard pixel edges, and Clamp stops opposite edges bleeding into
        // each other when sampled.
        tex.filterMode = FilterMode.Point;
        tex.wrapMode = TextureWrapMode.Clamp;
        // DontUnloadUnusedAsset keeps Unity's unused-asset unloading from freeing the shared
        // texture while troops still reference it.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

        var transparentColor = new Color(0f, 0f, 0f, 0f);
        var maroonDarkBaseColor = new Color(0.22f, 0.02f, 0.03f, 0.55f);
        var redVividCoreColor = new Color(1.00f, 0.24f, 0.28f, 0.86f);
        var redGlowTightColor = new Color(1.00f, 0.22f, 0.26f, 0.14f);

        // The centre sits between the middle pixels, so the ellipse is symmetric on the 32x16
        // grid. Dividing by the radii makes a metric of 1 lie on the ellipse edge.
        const float centerX = 15.5f;
        const float centerY = 7.5f;
        const float radiusX = 14.08f;
        const float radiusY = 6.4f;

        for (var y = 0; y < 16; y++)
        {
            for (var x = 0; x < 32; x++)
            {
                var dx = (x - centerX) / radiusX;
                var dy = (y - centerY) / radiusY;
                var distMetric = Mathf.Sqrt((dx * dx) + (dy * dy));

                // The bands are tested in order, so a metric of exactly 0.80 or 0.98 falls in the
                // vivid core. For example, pixel (2,7) gives about 0.96, which is core. The centre
                // pixel (15,7) gives about 0.09, and corner (0,0) gives about 1.61, and both are
                // transparent.
                if (distMetric >= 0.80f && distMetric <= 0.98f)
                {
                    tex.SetPixel(x, y, redVividCoreColor);
                }
                else if (distMetric > 0.98f && distMetric <= 1.12f)
                {
                    tex.SetPixel(x, y, maroonDarkBaseColor);
                }
                else if (distMetric >= 0.62f && distMetric < 0.80f)
                {
                    tex.SetPixel(x, y, redGlowTightColor);
                }
                else
                {
                    tex.SetPixel(x, y, transparentColor);
                }
            }
        }

        // Apply uploads the pixels without mipmaps and keeps the texture readable.
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);

        // With a centre pivot, the ring is centred on the foot position set in
        // ApplyEnemyHighlightToTroop.
        _enemyFootRingSprite = Sprite.Create(tex, new Rect(0f, 0f, 32f, 16f), new Vector2(0.5f, 0.5f), 32f);
        _enemyFootRingSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
    }
}
