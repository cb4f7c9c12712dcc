/*
 * Builds one info log line partway into a clash from static game state: the wave's entity lists,
 * the opponent's plot areas and both bases. Nothing is changed. A null list or array only leaves
 * its own figures at -1 or 0, but an exception anywhere drops the whole info line.
 */
using System;
using Core;
using Core.Entities;
using Core.Kingdoms;

namespace _9_Kings_Mod.Gameplay
{
    internal sealed partial class ClashCombatGuards
    {
        /// <summary>
        /// Logs the clash's entities about 1.5 s into combat: the wave's ally and enemy lists with
        /// their active troops, how many enemies are the opponent's troops (the rest are leftover
        /// PvE enemies), the opponent's placed plots and their entities, and both bases' targets.
        /// Like LogWaveIntegrity, a failure is caught and logged as a warning.
        /// </summary>
        private void LogMidClashEntityDiagnostics(int wave)
        {
            // Built before the try so the catch block can name the same clash and year in its
            // warning.
            string tag = $"Clash Y{wave} MidClash";
            try
            {
                // -1 means the list was null, as in LogWaveIntegrity.
                int allyCount = Wave.Allies != null ? Wave.Allies.Count : -1;
                int enemyCount = Wave.Enemies != null ? Wave.Enemies.Count : -1;
                int allyTroopsActive = 0;
                int mpEnemyTroops = 0;
                int mpEnemyTroopsActive = 0;
                int otherEnemies = 0;

                if (Wave.Allies != null)
                {
                    for (int i = 0; i < Wave.Allies.Count; i++)
                    {
                        // Null entries and entities that are not a Troop give null here and are
                        // skipped. ActiveTroops therefore counts only troops whose GameObject is
                        // active in the hierarchy, and it can differ from AlliesAlive.
                        Troop t = Wave.Allies[i]?.TryCast<Troop>();
                        if (t != null && t.gameObject.activeInHierarchy) allyTroopsActive++;
                    }
                }

                if (Wave.Enemies != null)
                {
                    for (int i = 0; i < Wave.Enemies.Count; i++)
                    {
                        Troop t = Wave.Enemies[i]?.TryCast<Troop>();
                        // Each entry lands in exactly one branch, so OpponentTroops plus Other
                        // equals Enemies. Null entries and non-troop entities count as Other.
                        if (t != null && t.IsMultiplayerEnemy)
                        {
                            mpEnemyTroops++;
                            if (t.gameObject.activeInHierarchy) mpEnemyTroopsActive++;
                        }
                        else
                        {
                            otherEnemies++;
                        }
                    }
                }

                int placedEnemyPlots = 0;
                int enemyPlotEntities = 0;
                var areas = KingdomAreaManager.multiplayerEnemyAreas;
                if (areas != null)
                {
                    for (int i = 0; i < areas.Length; i++)
                    {
                        var area = areas[i];
                        if (area == null) continue;
                        // HasPlaced and InPlot are read independently, so PlotEnts sums the
                        // entities of every non-null area whether or not it counts as placed.
                        if (area.HasPlaced) placedEnemyPlots++;
                        if (area.InPlot != null) enemyPlotEntities += area.InPlot.Count;
                    }
                }

                bool playerBaseHasTarget = Wave.PlayerBase != null && Wave.PlayerBase.HasTarget;
                bool enemyBaseHasTarget = Wave.MultiplayerEnemyBase != null && Wave.MultiplayerEnemyBase.HasTarget;
                bool combatOn = Wave.Data != null && Wave.Data.CombatOn;
                // A missing Data, base or Wave instance gives false or 0 instead of throwing, so
                // the line still logs when part of the wave is absent.
                float dur = Wave.Instance != null ? Wave.CurrentBattleDuration : 0.0f;

                // For example, three allies including two active troops, and five enemies of which
                // four are opponent troops, read Allies=3 (… ActiveTroops=2) | Enemies=5 (…
                // OpponentTroops=4, …, Other=1).
                Plugin.Log?.LogInfo($"[PvPMatch] {tag} (dur={dur:0.00}s, CombatOn={combatOn}): Allies={allyCount} (Alive={Wave.AlliesAlive}, ActiveTroops={allyTroopsActive}) | Enemies={enemyCount} (Alive={Wave.EnemiesAlive}, OpponentTroops={mpEnemyTroops}, Active={mpEnemyTroopsActive}, Other={otherEnemies}) | EnemyPlots placed={placedEnemyPlots}, PlotEnts={enemyPlotEntities} | BaseTargets=P:{playerBaseHasTarget}/E:{enemyBaseHasTarget}");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[PvPMatch] {tag} diagnostics warning: {ex.Message}");
            }
        }
    }
}
