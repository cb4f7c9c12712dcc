/*
 * Gates and logs the combat and stalemate steps of a PvP clash wave while a match is active, and
 * lets every call through when no match is active. ShouldAllowStartCombat admits one StartCombat
 * per wave. The stalemate checks hold stalemate off until the battle has run 120 seconds, or 45
 * when both sides have no troops alive, and force Wave.Data.StalemateActive off when they block.
 * Several log methods read shared Wave state and cap their output per wave with counters that
 * ResetForNewWave clears. LogStartWaveDiagnostics schedules a one-shot inspection 1.5 seconds
 * ahead, which only runs if Update keeps being called.
 */
using System;
using BepInEx.Logging;
using Core.Entities;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Core;
using Core.Kingdoms;
using StalemateSystem;

namespace _9_Kings_Mod.Gameplay
{
    internal sealed partial class ClashCombatGuards
    {
        /// <summary>
        /// Battle time required before a stalemate may start while at least one side still has
        /// troops alive.
        /// </summary>
        private const float ExtendedClashStalemateSeconds = 120f;
        /// <summary>
        /// Shorter requirement, used only when both sides report zero alive troops.
        /// </summary>
        private const float ZeroTroopStalemateFloorSeconds = 45f;

        /// <summary>
        /// Counts LogClashCombatDiagnostics calls after an allowed StartCombat in the current wave;
        /// only the first three write a line.
        /// </summary>
        private int _startCombatLogCountThisWave;
        /// <summary>
        /// Set by the first allowed StartCombat of a wave; later calls in that wave are refused
        /// until ResetForNewWave or ResetAll clears it.
        /// </summary>
        private bool _startCombatFiredThisWave;
        /// <summary>
        /// Result of the latest ShouldAllowStartCombat call, read by LogClashCombatDiagnostics so
        /// that refused duplicates are not logged as combat starts.
        /// </summary>
        private bool _lastStartCombatAllowed;
        /// <summary>
        /// Only the first block in a wave is logged, while the count keeps rising after that.
        /// </summary>
        private int _blockedDuplicateStartCombatCount;
        /// <summary>
        /// Shared by ShouldAllowStalemateUI and ShouldAllowStalemateActivation, so a block logged
        /// by one silences later block lines from the other in the same wave.
        /// </summary>
        private bool _loggedStalemateGateThisWave;
        private int _castleAttackLogCountThisWave;
        
        /// <summary>
        /// Set together with the due time by LogStartWaveDiagnostics and consumed once by Update.
        /// </summary>
        private bool _pendingMidClashInspection;
        private DateTime _midClashInspectionDueUtc = DateTime.MinValue;

        /// <summary>
        /// Full reset that also forgets the last StartCombat result and drops any scheduled
        /// inspection.
        /// </summary>
        public void ResetAll()
        {
            ResetForNewWave();
            _lastStartCombatAllowed = false;
            _pendingMidClashInspection = false;
            _midClashInspectionDueUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Leaves _lastStartCombatAllowed and a pending inspection untouched, so an inspection
        /// scheduled at StartWave survives a wave reset.
        /// </summary>
        public void ResetForNewWave()
        {
            _startCombatFiredThisWave = false;
            _startCombatLogCountThisWave = 0;
            _blockedDuplicateStartCombatCount = 0;
            _loggedStalemateGateThisWave = false;
            _castleAttackLogCountThisWave = 0;
        }

        public void Update(bool isMatchActive, PvPTurnPhase phase, int currentWaveNumber)
        {
            // The flag is cleared once the time is due whether or not the phase matches, so if the
            // clash is already over the inspection is dropped, not retried.
            if (_pendingMidClashInspection && DateTime.UtcNow >= _midClashInspectionDueUtc)
            {
                _pendingMidClashInspection = false;
                if (isMatchActive && phase == PvPTurnPhase.ClashInBattle)
                {
                    LogMidClashEntityDiagnostics(currentWaveNumber);
                }
            }
        }

        public bool ShouldAllowStartCombat(bool isMatchActive, int currentWaveNumber, bool instant)
        {
            // Outside a match the guard passes through without marking the wave as started.
            if (!isMatchActive)
            {
                _lastStartCombatAllowed = true;
                return true;
            }

            // Example: the first call in a wave falls through and sets the flag; a second call
            // lands here, returns false and logs; a third also returns false but logs nothing.
            if (_startCombatFiredThisWave)
            {
                _lastStartCombatAllowed = false;
                _blockedDuplicateStartCombatCount++;
                if (_blockedDuplicateStartCombatCount == 1)
                {
                    Plugin.Log?.LogInfo($"[PvPMatch] Blocked duplicate StartCombat(instant={instant}) re-entry on Year {currentWaveNumber} (Ready A:{Wave.AlliesReady}/{Wave.TotalAllies}, E:{Wave.EnemiesReady}/{Wave.TotalEnemies}, CombatOn={Wave.Data?.CombatOn}).");
                }
                return false;
            }

            _startCombatFiredThisWave = true;
            _lastStartCombatAllowed = true;
            return true;
        }

        public bool ShouldAllowStalemateUpdate(bool isMatchActive)
        {
            // With no match, wave or wave data there is nothing to guard, so the update proceeds.
            if (!isMatchActive || Wave.Instance == null || Wave.Data == null)
            {
                return true;
            }

            // Stalemate timing is only held back while combat is on.
            if (!Wave.Data.CombatOn)
            {
                return true;
            }

            float battleDuration = Wave.CurrentBattleDuration;
            // Use the extended floor whenever either side still has alive troops;
            // only use the tighter floor when BOTH sides report zero alive.
            bool noAlive = Wave.AlliesAlive <= 0 && Wave.EnemiesAlive <= 0;
            // Example: at 60 s with 3 allies and 0 enemies alive the requirement is 120 s, so the
            // update is refused; with both sides at 0 it is 45 s and the update is allowed.
            float requiredBattleDuration = noAlive ? ZeroTroopStalemateFloorSeconds : ExtendedClashStalemateSeconds;
            if (battleDuration < requiredBattleDuration)
            {
                // Ensure the stalemate UI is reset to inactive when the early block triggers.
                if (Wave.Data.StalemateActive)
                {
                    Wave.Data.StalemateActive = false;
                }
                return false;
            }

            return true;
        }

        public bool ShouldAllowStalemateUI(bool isMatchActive, int currentWaveNumber)
        {
            if (!isMatchActive)
            {
                return true;
            }

            // Reuses the update gate so the UI and the update follow the same floors; only the
            // first block in a wave is logged.
            bool allowed = ShouldAllowStalemateUpdate(isMatchActive);
            if (!allowed && !_loggedStalemateGateThisWave)
            {
                _loggedStalemateGateThisWave = true;
                // Falls back to 0 so the log line does not read a duration without a wave
                // instance.
                float battleDuration = Wave.Instance != null ? Wave.CurrentBattleDuration : 0.0f;
                Plugin.Log?.LogInfo($"[PvPMatch] Blocked early GameplayUI_Stalemate.Show() on Y{currentWaveNumber} (battleDur={battleDuration:0.0}s).");
            }
            return allowed;
        }

        public bool ShouldAllowStalemateActivation(bool isMatchActive, int currentWaveNumber, StalemateManager manager)
        {
            if (!isMatchActive)
            {
                return true;
            }

            // Without a wave instance all three values default to 0, which picks the 45 s floor
            // but still blocks, since the duration is 0.
            float battleDuration = Wave.Instance != null ? Wave.CurrentBattleDuration : 0.0f;
            int alliesAlive = Wave.Instance != null ? Wave.AlliesAlive : 0;
            int enemiesAlive = Wave.Instance != null ? Wave.EnemiesAlive : 0;
            // These target flags only feed the log line and do not affect the decision.
            bool playerBaseTargets = Wave.PlayerBase != null && Wave.PlayerBase.HasTarget;
            bool enemyBaseTargets = Wave.MultiplayerEnemyBase != null && Wave.MultiplayerEnemyBase.HasTarget;
            // Keep the extended floor whenever either side still has alive troops;
            // only drop to the tighter floor when BOTH sides are at zero alive.
            bool bothZeroAlive = alliesAlive <= 0 && enemiesAlive <= 0;
            float requiredBattleDuration = bothZeroAlive ? ZeroTroopStalemateFloorSeconds : ExtendedClashStalemateSeconds;
            bool allowed = battleDuration >= requiredBattleDuration;

            // Logs the first decision of the wave and every allowed decision; blocks after the
            // first logged block stay silent.
            if (!_loggedStalemateGateThisWave || allowed)
            {
                _loggedStalemateGateThisWave = true;
                // -1 marks a null manager in the log line.
                float activatedSeconds = (manager != null) ? manager._combatActivatedSeconds : -1.0f;
                float lastDamageTime = (manager != null) ? manager._lastDamageTime : -1.0f;
                Plugin.Log?.LogInfo($"[PvPMatch] StalemateManager.OnEnableStalemate -> {(allowed ? "ALLOWED" : "BLOCKED")} (Y{currentWaveNumber}, battleDur={battleDuration:0.0}s, req={requiredBattleDuration:0.0}s, _combatAct={activatedSeconds:0.0}, _lastDmg={lastDamageTime:0.0}, time={Time.time:0.0}, Alive A:{alliesAlive}/E:{enemiesAlive}, BaseTargets P:{playerBaseTargets}/E:{enemyBaseTargets})");
            }

            // Unlike ShouldAllowStalemateUpdate, this sets the flag to false on every block
            // without checking it first.
            if (!allowed && Wave.Data != null)
            {
                // Explicitly reset StalemateActive so the UI does not stick on after a block.
                Wave.Data.StalemateActive = false;
            }

            return allowed;
        }

        public void LogStartWaveDiagnostics(bool isMatchActive, PvPTurnPhase phase, bool isCurrentWaveClash, int currentWaveNumber)
        {
            if (!isMatchActive)
            {
                return;
            }

            // A clash wave is inspected even when the phase has not yet reached ClashInBattle;
            // Update later runs the inspection only if the phase is ClashInBattle by then.
            if (phase == PvPTurnPhase.ClashInBattle || isCurrentWaveClash)
            {
                LogWaveIntegrity($"Clash Y{currentWaveNumber} StartWave");
                _pendingMidClashInspection = true;
                // Uses UTC wall-clock time, not game time, so the delay is independent of the
                // game's time scale.
                _midClashInspectionDueUtc = DateTime.UtcNow.AddSeconds(1.5);
            }
        }

        public void LogClashCombatDiagnostics(bool isMatchActive, PvPTurnPhase phase, int currentWaveNumber, bool instant)
        {
            // Skips logging when the preceding StartCombat was refused or never checked in this
            // match.
            if (!isMatchActive || !_lastStartCombatAllowed)
            {
                return;
            }

            _startCombatLogCountThisWave++;
            // The counter keeps rising on every call, so each call after the third returns here.
            if (_startCombatLogCountThisWave > 3)
            {
                return;
            }

            // Any phase other than ClashInBattle is labelled PvE.
            string scope = phase == PvPTurnPhase.ClashInBattle
                ? $"Clash Y{currentWaveNumber} StartCombat#{_startCombatLogCountThisWave}(instant={instant})"
                : $"PvE Y{currentWaveNumber} StartCombat#{_startCombatLogCountThisWave}(instant={instant})";
            LogWaveIntegrity(scope);
        }

        public void LogCastleAttackEvent(bool isMatchActive, PvPTurnPhase phase, int currentWaveNumber, CastleBase castle)
        {
            if (!isMatchActive || phase != PvPTurnPhase.ClashInBattle)
            {
                return;
            }

            // Checked before the increment, so entries are numbered #1 to #6 and the seventh call
            // onward is ignored.
            if (_castleAttackLogCountThisWave >= 6)
            {
                return;
            }
            _castleAttackLogCountThisWave++;

            float dur = Wave.Instance != null ? Wave.CurrentBattleDuration : 0.0f;
            // A null castle is treated as the player's side, both for the base read here and for
            // the side label below.
            var owner = castle != null && castle.IsMultiplayerEnemy ? Wave.MultiplayerEnemyBase : Wave.PlayerBase;
            // -1 values mark a missing base in the log line.
            double delay = owner != null ? owner.attackDelay : -1.0;
            float nextAtk = owner != null ? owner._nextAttackTime : -1.0f;
            bool forceAuto = owner != null && owner.forceAutoAttack;
            Vector3 aim = owner != null ? owner.AimingPosition : Vector3.zero;

            Plugin.Log?.LogInfo($"[PvPMatch] CastleAttack #{_castleAttackLogCountThisWave} (Y{currentWaveNumber}, dur={dur:0.00}s): side={(castle != null && castle.IsMultiplayerEnemy ? "ENEMY" : "PLAYER")}, delay={delay:0.00}s, nextAtk={nextAtk:0.00}, forceAuto={forceAuto}, aim=({aim.x:0.0},{aim.y:0.0})");
        }

        public void LogBaseTargetExposed(bool isMatchActive, int currentWaveNumber, PlayerBase playerBase)
        {
            if (!isMatchActive || playerBase == null)
            {
                return;
            }

            float dur = Wave.Instance != null ? Wave.CurrentBattleDuration : 0.0f;
            // Not capped per wave; the side is read from the passed base's own
            // _multiplayerEnemyBase flag.
            Plugin.Log?.LogInfo($"[PvPMatch] PlayerBase.ExposeTarget (Y{currentWaveNumber}, dur={dur:0.00}s): side={(playerBase._multiplayerEnemyBase ? "ENEMY" : "PLAYER")}, HasTarget={playerBase.HasTarget}, AlliesAlive={Wave.AlliesAlive}, EnemiesAlive={Wave.EnemiesAlive}");
        }

        public void LogWaveIntegrity(string tag)
        {
            // Any exception while reading wave state becomes a warning, so a diagnostics call does
            // not break its caller.
            try
            {
                // -1 marks a null collection, so it can be told apart from an empty one.
                int allyCount = Wave.Allies != null ? Wave.Allies.Count : -1;
                int enemyCount = Wave.Enemies != null ? Wave.Enemies.Count : -1;
                int entityCount = Wave.Entities != null ? Wave.Entities.Count : -1;
                int validTroopCount = Wave.ValidTroops != null ? Wave.ValidTroops.Count : -1;
                int despawnQueueCount = Wave.DespawnQueue != null ? Wave.DespawnQueue.Count : -1;
                // These troop collections expose a lowercase count member, unlike the lists above.
                int playerMeleeCount = Wave.PlayerMeleeTroops != null ? Wave.PlayerMeleeTroops.count : -1;
                int playerRangedCount = Wave.PlayerRangedTroops != null ? Wave.PlayerRangedTroops.count : -1;
                int playerNotPriorityCount = Wave.PlayerNotPriorityTroops != null ? Wave.PlayerNotPriorityTroops.count : -1;
                int enemyMeleeCount = Wave.EnemyMeleeTroops != null ? Wave.EnemyMeleeTroops.count : -1;
                int enemyRangedCount = Wave.EnemyRangedTroops != null ? Wave.EnemyRangedTroops.count : -1;
                int enemyNotPriorityCount = Wave.EnemyNotPriorityTroops != null ? Wave.EnemyNotPriorityTroops.count : -1;

                bool playerBaseHasTarget = Wave.PlayerBase != null && Wave.PlayerBase.HasTarget;
                bool enemyBaseHasTarget = Wave.MultiplayerEnemyBase != null && Wave.MultiplayerEnemyBase.HasTarget;
                bool combatOn = Wave.Data != null && Wave.Data.CombatOn;
                bool entitiesCanAct = Wave.Data != null && Wave.Data.EntitiesCanAct;
                bool isMultiplayer = Wave.Data != null && Wave.Data.IsMultiplayer;

                // Sums InPlot counts over the enemy areas, skipping null areas and null InPlot;
                // stays 0 when the area array is null.
                int enemyPlotEntityCount = 0;
                var areas = KingdomAreaManager.multiplayerEnemyAreas;
                if (areas != null)
                {
                    for (int i = 0; i < areas.Length; i++)
                    {
                        var area = areas[i];
                        if (area != null && area.InPlot != null)
                        {
                            enemyPlotEntityCount += area.InPlot.Count;
                        }
                    }
                }

                Plugin.Log?.LogInfo($"[PvPMatch] {tag}: IsMP={isMultiplayer}, CombatOn={combatOn}, CanAct={entitiesCanAct} | Allies={allyCount} (Ready={Wave.AlliesReady}/{Wave.TotalAllies}, Alive={Wave.AlliesAlive}, M:{playerMeleeCount}/R:{playerRangedCount}/NP:{playerNotPriorityCount}) | Enemies={enemyCount} (Ready={Wave.EnemiesReady}/{Wave.TotalEnemies}, Alive={Wave.EnemiesAlive}, M:{enemyMeleeCount}/R:{enemyRangedCount}/NP:{enemyNotPriorityCount}) | Entities={entityCount}, Valid={validTroopCount}, EnemyPlotEnts={enemyPlotEntityCount}, DespawnQ={despawnQueueCount} | BaseTargets=P:{playerBaseHasTarget}/E:{enemyBaseHasTarget}");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[PvPMatch] {tag} diagnostics warning: {ex.Message}");
            }
        }
    }
}
