/*
 * Harmony patches that hook the game's UI, combat, stalemate, multiplayer and main-menu code so
 * that 1v1 PvP matches run through PvPMatchController.Instance. Postfixes mostly pass the patched
 * instance to a controller method while a match is active; bool prefixes return false to skip the
 * original, which here hides the game's own multiplayer screens and lets the controller decide on
 * stalemates, shop rerolls and quick restarts. Some hooks skip the IsMatchActive check: shop hide,
 * shop reroll, the three quit buttons and the two main-menu hooks call in every time, and troop
 * start uses IsClashHighlightPhase instead. Parameter names such as __instance, __result, enable
 * and combatOn are matched by Harmony, so they must stay as written.
 */
using HarmonyLib;
using _9_Kings_Mod.Gameplay;
using _9_Kings_Mod.UI;
using StalemateSystem;
using GameplayInterface;
using Core;
using Core.Entities;
using Gameplay;
using Core.Kingdoms;

namespace _9_Kings_Mod.Patches
{
    /// <summary>
    /// Each nested class patches the game method named in its HarmonyPatch attribute; the outer
    /// class holds no state.
    /// </summary>
    internal static class PvPCombatAndUIPatches
    {
        // --- 1. Fix Post-Wave HUD Flickers (End Wave UIs & Placing View) ---

        [HarmonyPatch(typeof(GameplayUI), "CallEndWaveUIs")]
        private static class FlushBoardCleanupOnEndWaveUIsPatch
        {
            /// <summary>
            /// Returning false skips CallEndWaveUIs entirely once the match is over, so none of the
            /// end-of-wave UI opens; in any other phase, or with no active match, the original
            /// runs.
            /// </summary>
            private static bool Prefix()
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (pvp.IsMatchActive && pvp.TurnPhase == PvPTurnPhase.MatchOver)
                {
                    Plugin.Log?.LogInfo("[PvPPatches] Suppressed GameplayUI.CallEndWaveUIs() because 1v1 Match Over is active.");
                    return false;
                }
                
                return true;
            }

            /// <summary>
            /// Harmony runs postfixes even when a prefix skipped the original, so during MatchOver
            /// this still calls OnAfterCallEndWaveUIs.
            /// </summary>
            private static void Postfix()
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (pvp.IsMatchActive)
                {
                    pvp.OnAfterCallEndWaveUIs();
                }
            }
        }

        [HarmonyPatch(typeof(GameplayUI_PlacingView), "Show")]
        private static class FlushBoardCleanupOnPlacingShowPatch
        {
            /// <summary>
            /// Runs after Show has finished, so the controller acts on the placing view in the
            /// state the game left it.
            /// </summary>
            private static void Postfix()
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (pvp.IsMatchActive)
                {
                    pvp.OnPlacingViewShown();
                }
            }
        }

        // --- 2. Restrict Shop State on Clash Defeat (PvE Loss) ---

        [HarmonyPatch(typeof(GameplayUI_ShopView), "CreateStoreCards")]
        private static class RestrictShopCardsOnPvELossPatch
        {
            /// <summary>
            /// Called after the store cards are created, so the controller sees the cards just
            /// built for this shop.
            /// </summary>
            private static void Postfix(GameplayUI_ShopView __instance)
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (pvp.IsMatchActive)
                {
                    pvp.OnShopCreateStoreCards(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(GameplayUI_ShopView), "Show")]
        private static class RestrictShopShowOnPvELossPatch
        {
            /// <summary>
            /// Hooked apart from card creation so the controller is also reached each time the shop
            /// is shown.
            /// </summary>
            private static void Postfix(GameplayUI_ShopView __instance)
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (pvp.IsMatchActive)
                {
                    pvp.OnShopShown(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(GameplayUI_ShopView), "Reroll")]
        private static class BlockShopRerollOnPvELossPatch
        {
            /// <summary>
            /// No IsMatchActive check here; ShouldBlockShopReroll alone decides, and a true answer
            /// skips Reroll.
            /// </summary>
            private static bool Prefix(GameplayUI_ShopView __instance)
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                return !pvp.ShouldBlockShopReroll(__instance);
            }
        }

        [HarmonyPatch(typeof(GameplayUI_ShopView), "Hide")]
        private static class RestoreShopOnHidePatch
        {
            /// <summary>
            /// No IsMatchActive check, so the controller is told about every shop hide, match or
            /// not.
            /// </summary>
            private static void Postfix(GameplayUI_ShopView __instance)
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                pvp.OnShopHidden(__instance);
            }
        }

        // --- 3. Auto 1x for PvP 1v1 Clashes ---

        [HarmonyPatch(typeof(GameplayUI_ChangeSpeedView), "Show")]
        private static class ClashAuto1xOnSpeedShowPatch
        {
            /// <summary>
            /// Show and ApplyInitialState both route to the same controller method, each passing
            /// its own caller name string.
            /// </summary>
            private static void Postfix(GameplayUI_ChangeSpeedView __instance)
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (pvp.IsMatchActive)
                {
                    pvp.OnChangeSpeedViewShown(__instance, "ChangeSpeedView.Show");
                }
            }
        }

        [HarmonyPatch(typeof(GameplayUI_ChangeSpeedView), "ApplyInitialState")]
        private static class ClashAuto1xOnSpeedInitPatch
        {
            private static void Postfix(GameplayUI_ChangeSpeedView __instance)
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (pvp.IsMatchActive)
                {
                    pvp.OnChangeSpeedViewShown(__instance, "ChangeSpeedView.ApplyInitialState");
                }
            }
        }

        // --- 4. Force Auto Attack for PvP Duration ---

        [HarmonyPatch(typeof(GameplayManager), "SetAutoAttack")]
        private static class ForceAutoAttackOnClashPatch
        {
            /// <summary>
            /// Rewrites the argument before SetAutoAttack runs, forcing true only in
            /// ClashReadyToStart or ClashInBattle with the rule on; it never forces false, so all
            /// other calls pass through unchanged.
            /// </summary>
            private static void Prefix(ref bool enable)
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (pvp.IsMatchActive && pvp.Rules.ForceAutoAttackOnClash)
                {
                    if (pvp.TurnPhase == PvPTurnPhase.ClashInBattle || pvp.TurnPhase == PvPTurnPhase.ClashReadyToStart)
                    {
                        enable = true;
                    }
                }
            }
        }

        // --- 5. Stalemate and Clash System Neutralization ---

        [HarmonyPatch(typeof(StalemateManager), "Update")]
        private static class GuardEarlyStalemateUpdatePatch
        {
            /// <summary>
            /// Outside a match Update always runs; during a match, a false answer from the
            /// controller skips that frame's stalemate update.
            /// </summary>
            private static bool Prefix()
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (!pvp.IsMatchActive)
                {
                    return true;
                }

                return pvp.ShouldAllowStalemateUpdate();
            }
        }

        [HarmonyPatch(typeof(StalemateManager), "OnEnableStalemate")]
        private static class GuardEarlyStalematePatch
        {
            /// <summary>
            /// Passes the stalemate manager to the controller; a false answer skips enabling the
            /// stalemate.
            /// </summary>
            private static bool Prefix(StalemateManager __instance)
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (!pvp.IsMatchActive)
                {
                    return true;
                }

                return pvp.ShouldAllowStalemateActivation(__instance);
            }
        }

        [HarmonyPatch(typeof(GameplayUI_Stalemate), "Show")]
        private static class GuardEarlyStalemateUIPatch
        {
            /// <summary>
            /// Same gate for the stalemate UI: a false answer keeps it from showing.
            /// </summary>
            private static bool Prefix()
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (!pvp.IsMatchActive)
                {
                    return true;
                }

                return pvp.ShouldAllowStalemateUI();
            }
        }

        // --- 6. Castle Diagnostics & Targeting Enforcement ---

        [HarmonyPatch(typeof(CastleBase), "StartCastleAttack")]
        private static class CastleAttackDiagnosticsPatch
        {
            /// <summary>
            /// Runs after each castle attack starts during a match and hands the castle to the
            /// controller's logging method.
            /// </summary>
            private static void Postfix(CastleBase __instance)
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (pvp.IsMatchActive)
                {
                    pvp.LogCastleAttackEvent(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(PlayerBase), "ExposeTarget")]
        private static class BaseTargetExposedDiagnosticsPatch
        {
            private static void Postfix(PlayerBase __instance)
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (pvp.IsMatchActive)
                {
                    pvp.LogBaseTargetExposed(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(PlayerBase), "CombatOn_Change")]
        private static class ClashCastleAutoAimPatch
        {
            /// <summary>
            /// combatOn receives the original's argument by name; the controller gets the base and
            /// the new combat state after the original has run.
            /// </summary>
            private static void Postfix(PlayerBase __instance, bool combatOn)
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (pvp.IsMatchActive)
                {
                    pvp.OnPlayerBaseCombatOnChanged(__instance, combatOn);
                }
            }
        }

        // --- 7. Clean Menu / UI Residue Resets on Game State Transitions ---

        [HarmonyPatch(typeof(GameplayUI_PauseMenu_Quit_AreYouSure), "YesBtn_Click")]
        private static class CleanExitOnQuitAreYouSurePatch
        {
            /// <summary>
            /// Runs before the quit is carried out and without checking IsMatchActive, so every
            /// quit through this button reaches the controller first; the three exit hooks differ
            /// only in the caller name they pass.
            /// </summary>
            private static void Prefix()
            {
                PvPMatchController.Instance.PrepareForEarlyExitToMenu("PauseMenu_Quit_AreYouSure.YesBtn_Click");
            }
        }

        [HarmonyPatch(typeof(GameplayUI_PauseMenu), "OnReallyQuitBtn")]
        private static class CleanExitOnReallyQuitPatch
        {
            private static void Prefix()
            {
                PvPMatchController.Instance.PrepareForEarlyExitToMenu("PauseMenu.OnReallyQuitBtn");
            }
        }

        [HarmonyPatch(typeof(GameplayUI_PauseMenu_Quit), "SaveAndQuitBtn_Click")]
        private static class CleanExitOnSaveAndQuitPatch
        {
            private static void Prefix()
            {
                PvPMatchController.Instance.PrepareForEarlyExitToMenu("PauseMenu_Quit.SaveAndQuitBtn_Click");
            }
        }

        [HarmonyPatch(typeof(GameplayUI_PauseMenu_QuickRestart_AreYouSure), "YesBtn_Click")]
        private static class CleanQuickRestartOnPauseMenuPatch
        {
            /// <summary>
            /// During a match the game's quick restart is replaced: the controller handles the
            /// request and the original never runs.
            /// </summary>
            private static bool Prefix()
            {
                PvPMatchController pvp = PvPMatchController.Instance;
                if (!pvp.IsMatchActive)
                {
                    return true;
                }

                pvp.HandleQuickRestartRequested("PauseMenu_QuickRestart_AreYouSure.YesBtn_Click");
                return false;
            }
        }

        [HarmonyPatch(typeof(GameplayUI), "RegisterMultiplayerEnemyDeathDiplomacy")]
        private static class BlockMultiplayerEnemyDeathDiplomacyPatch
        {
            /// <summary>
            /// Skips the original whenever a match is active; the same one-line gate is used by the
            /// multiplayer screen, enemy death, gauntlet and leaderboard patches below.
            /// </summary>
            private static bool Prefix()
            {
                return !PvPMatchController.Instance.IsMatchActive;
            }
        }

        [HarmonyPatch(typeof(GameplayUI_DiplomatView), "TryJumpToMultiplayerVictoryWave")]
        private static class BlockJumpToMultiplayerVictoryWavePatch
        {
            /// <summary>
            /// Same gate, with a log line so each suppression shows up in the log.
            /// </summary>
            private static bool Prefix()
            {
                if (PvPMatchController.Instance.IsMatchActive)
                {
                    Plugin.Log?.LogInfo("[PvPPatches] Suppressed TryJumpToMultiplayerVictoryWave during 1v1 PvP.");
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(GameplayUI_MultiplayerScreen), "Show")]
        private static class SuppressMultiplayerScreenShowPatch
        {
            private static bool Prefix()
            {
                return !PvPMatchController.Instance.IsMatchActive;
            }
        }

        [HarmonyPatch(typeof(GameplayUI_MultiplayerScreen), "PopulateEnemyFaces")]
        private static class SuppressMultiplayerScreenPopulatePatch
        {
            private static bool Prefix()
            {
                return !PvPMatchController.Instance.IsMatchActive;
            }
        }

        [HarmonyPatch(typeof(GameplayUI_MultiplayerScreen), "UpdateFaces")]
        private static class SuppressMultiplayerScreenUpdateFacesPatch
        {
            private static bool Prefix()
            {
                return !PvPMatchController.Instance.IsMatchActive;
            }
        }

        [HarmonyPatch(typeof(GameplayUI_MultiplayerScreen), "ShowResults")]
        private static class SuppressMultiplayerScreenResultsPatch
        {
            private static bool Prefix()
            {
                return !PvPMatchController.Instance.IsMatchActive;
            }
        }

        [HarmonyPatch(typeof(GameplayUI_PlacingView), "SyncMultiplayerScreenLayout")]
        private static class SuppressPlacingViewMultiplayerLayoutSyncPatch
        {
            private static bool Prefix()
            {
                return !PvPMatchController.Instance.IsMatchActive;
            }
        }

        [HarmonyPatch(typeof(GameplayMultiplayerManager), "CanToggleEnemyMapPreview")]
        private static class SuppressAsyncMapPreviewTogglePatch
        {
            /// <summary>
            /// Sets the return value to false and skips the original, so during a match the enemy
            /// map preview can never be toggled; the interact check below does the same.
            /// </summary>
            private static bool Prefix(ref bool __result)
            {
                if (PvPMatchController.Instance.IsMatchActive)
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(GameplayMultiplayerManager), "CanInteractWithEnemyMapPreview")]
        private static class SuppressAsyncMapPreviewInteractPatch
        {
            private static bool Prefix(ref bool __result)
            {
                if (PvPMatchController.Instance.IsMatchActive)
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(GameplayUI_MultiplayerEnemyDeathScreen), "Show")]
        private static class SuppressMultiplayerEnemyDeathScreenPatch
        {
            private static bool Prefix()
            {
                return !PvPMatchController.Instance.IsMatchActive;
            }
        }

        [HarmonyPatch(typeof(GameplayUI_GauntletWonScreen), "Show")]
        private static class SuppressGauntletWonScreenPatch
        {
            private static bool Prefix()
            {
                return !PvPMatchController.Instance.IsMatchActive;
            }
        }

        [HarmonyPatch(typeof(GameplayUI_MultiplayerLeaderboard), "Show")]
        private static class SuppressMultiplayerLeaderboardPatch
        {
            private static bool Prefix()
            {
                return !PvPMatchController.Instance.IsMatchActive;
            }
        }

        [HarmonyPatch(typeof(MainMenuUI.MainMenuUI_Main), "Initialize")]
        private static class InjectNativeMainMenuInitPatch
        {
            /// <summary>
            /// Runs on every main menu Initialize with no match check; the OnEnable hook below
            /// hands over the same instance, so AttachToMainMenu can run more than once for one
            /// menu.
            /// </summary>
            private static void Postfix(MainMenuUI.MainMenuUI_Main __instance)
            {
                PvPNativeMainMenu.Instance.AttachToMainMenu(__instance);
            }
        }

        [HarmonyPatch(typeof(MainMenuUI.MainMenuUI_Main), "OnEnable")]
        private static class InjectNativeMainMenuEnablePatch
        {
            private static void Postfix(MainMenuUI.MainMenuUI_Main __instance)
            {
                PvPNativeMainMenu.Instance.AttachToMainMenu(__instance);
            }
        }

        [HarmonyPatch(typeof(Core.Entities.Troop), "Start")]
        private static class HighlightEnemyTroopOnStartPatch
        {
            /// <summary>
            /// Gated by IsClashHighlightPhase rather than IsMatchActive; each troop that starts
            /// during that phase goes to the controller once its Start has run.
            /// </summary>
            private static void Postfix(Core.Entities.Troop __instance)
            {
                if (PvPMatchController.Instance.IsClashHighlightPhase)
                {
                    PvPMatchController.Instance.OnClashTroopStarted(__instance);
                }
            }
        }
    }
}
