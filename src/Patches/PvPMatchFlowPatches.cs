using HarmonyLib;
using _9_Kings_Mod.Gameplay;
using GameplayInterface;
using Core;
using Core.Entities;
using Gameplay;

namespace _9_Kings_Mod.Patches
{
    /// <summary>
    /// Harmony patches that hand the game's match flow to PvPMatchController: the new run, the
    /// Gameplay scene start, the build-to-battle transition, the wave calls and PvE life changes.
    /// Outside a match every one of them lets the game run unchanged.
    /// </summary>
    internal static class PvPMatchFlowPatches
    {
        // --- 1. New run and scene start ---

        [HarmonyPatch(typeof(NewRunSettings), "StartNewGame")]
        private static class InterceptStartNewGamePatch
        {
            /// <summary>
            /// The synthetic session is installed before the game's StartNewGame runs, so the
            /// game's multiplayer checks see the opponent. `king` is bound by name.
            /// </summary>
            private static void Prefix(KingSo king)
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (pvp.ShouldInterceptNewGame())
                {
                    pvp.PrepareSyntheticMultiplayerSession(king != null ? king.name : null);
                }
            }

            private static void Postfix()
            {
                PvPMatchController.Instance.OnStartNewGameFinished();
            }
        }

        [HarmonyPatch(typeof(GameplayManager), "Start")]
        private static class GameplaySceneStartedPatch
        {
            private static void Postfix()
            {
                PvPMatchController.Instance.OnGameplaySceneStarted();
            }
        }

        // --- 2. Build-to-battle transition ---

        [HarmonyPatch(typeof(GameplayUI_PlacingView), "StartBattle")]
        private static class GateStartBattleButtonPatch
        {
            /// <summary>
            /// True from the controller means it took over (a clash year waiting for the
            /// opponent), so the game's StartBattle is skipped.
            /// </summary>
            private static bool Prefix()
            {
                return !PvPMatchController.Instance.TryHandleBuildToBattleTransition(true);
            }
        }

        [HarmonyPatch(typeof(Wave), "BeginNextWaveFromPlacedCard")]
        private static class GatePlacedCardWaveStartPatch
        {
            private static bool Prefix()
            {
                return !PvPMatchController.Instance.TryHandleBuildToBattleTransition(false);
            }
        }

        [HarmonyPatch(typeof(GameplayUI_PlacingView), "Next")]
        private static class BeforeStartWavePatch
        {
            private static void Prefix()
            {
                PvPMatchController.Instance.OnBeforeStartWave();
            }
        }

        // --- 3. Wave start, combat start, spawn ---

        [HarmonyPatch(typeof(Wave), "StartWave")]
        private static class StartWaveDiagnosticsPatch
        {
            private static void Postfix()
            {
                PvPMatchController.Instance.LogStartWaveDiagnostics();
            }
        }

        [HarmonyPatch(typeof(Wave), "StartCombat")]
        private static class GateStartCombatPatch
        {
            /// <summary>
            /// `instant` is bound by name. Outside a match the game's call always runs and the
            /// guard's once-per-wave state is not consulted.
            /// </summary>
            private static bool Prefix(bool instant)
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (!pvp.IsMatchActive)
                {
                    return true;
                }

                return pvp.ShouldAllowStartCombat(instant);
            }

            /// <summary>
            /// Also runs after a blocked call; the diagnostics log only a call the prefix let
            /// through.
            /// </summary>
            private static void Postfix(bool instant)
            {
                PvPMatchController.Instance.LogClashCombatDiagnostics(instant);
            }
        }

        [HarmonyPatch(typeof(Wave), "SpawnWave")]
        private static class FlushLeftoverPvEBeforeClashSpawnPatch
        {
            /// <summary>
            /// A clash year's spawn builds the opponent's board; PvE enemies still alive from an
            /// earlier year are despawned first.
            /// </summary>
            private static void Prefix()
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (pvp.IsMatchActive && Wave.Data != null && Wave.Data.IsMultiplayer)
                {
                    pvp.FlushLeftoverPvEEnemiesCleanup("PreClashSpawnWave");
                }
            }
        }

        // --- 4. End of wave ---

        [HarmonyPatch(typeof(Wave), "EndWave")]
        private static class EndWavePatch
        {
            private static void Prefix()
            {
                PvPMatchController.Instance.OnBeforeEndWave();
            }

            private static void Postfix()
            {
                PvPMatchController.Instance.OnWaveCompleted();
            }
        }

        // --- 5. PvE life changes ---

        [HarmonyPatch(typeof(PlayerLife), "SetLife")]
        private static class SuppressPvELifeChangePatch
        {
            private static int _lastLoggedWave = -1;

            /// <summary>
            /// While a PvE year of a match is in battle, the game's life changes are skipped: the
            /// match's hearts are kept by the controller. One log line per suppressed year.
            /// </summary>
            private static bool Prefix(int value)
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (pvp.IsMatchActive && pvp.SuppressPvELifeChange)
                {
                    if (_lastLoggedWave != pvp.CurrentWaveNumber)
                    {
                        _lastLoggedWave = pvp.CurrentWaveNumber;
                        Plugin.Log?.LogInfo($"[PvPPatches] Suppressed PlayerLife.SetLife({value}) during PvE Year {pvp.CurrentWaveNumber} battle.");
                    }
                    return false;
                }

                return true;
            }
        }
    }
}
