/*
 * Checks the PvP screen and in-match HUD in the single in-test game. It covers the main-menu
 * button's position, label and down-navigation, closing the screen by Escape or Back, and the
 * screen's state lines before and after connecting. It also covers the in-match banner, the F9
 * drawer, Force Start and late font assignment. Each test begins with Game.Reset, drives input by
 * clicks or one-frame key presses, and calls Game.Tick before reading the UI.
 */
using _9_Kings_Mod.Gameplay;
using MainMenuUI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PvPMod.Tests
{
    /// <summary>J2 (main-menu entry) and J17 (HUD and drawer); the PvP screen's state lines.</summary>
    public class ScreenTests
    {
        [Fact]
        public void MainMenu_HasPvPButtonBelowStart_OpensScreen_EscapeAndBackClose()
        {
            Game.Reset();
            var panel = Object.FindObjectOfType<MainMenuUI_Main>()._mainMenuPanel;
            var pvp = StandInDebug.FindActive("PvP1v1MenuButton");
            Assert.NotNull(pvp);
            // The PvP button must sit immediately after Start among its siblings, and pressing
            // down from Start must select it.
            Assert.Equal(panel.startBtn.transform.GetSiblingIndex() + 1, pvp.transform.GetSiblingIndex());
            Assert.Equal("1v1 PvP", Game.TextOf("PvP1v1MenuButton"));
            Assert.Same(pvp.GetComponent<UnityEngine.UI.Button>(), panel.startBtn.navigation.m_SelectOnDown);

            Assert.True(StandInDebug.Click("PvP1v1MenuButton"));
            Game.Tick();
            // Opening the screen hides the main menu panel without showing the options screen.
            Assert.True(Game.IsActive("NineKingsPvP_NativeMenuScreen"));
            Assert.False(Game.IsActive("MainMenuPanel"));
            Assert.False(Game.IsActive("OptionsScreen"));

            // Escape closes the screen the same way BackBtn does below; both return to the main
            // menu panel.
            Keyboard.PressForOneFrame(Key.Escape);
            Game.Tick();
            Assert.False(Game.IsActive("NineKingsPvP_NativeMenuScreen"));
            Assert.True(Game.IsActive("MainMenuPanel"));

            Assert.True(StandInDebug.Click("PvP1v1MenuButton"));
            Game.Tick();
            Assert.True(StandInDebug.Click("BackBtn"));
            Game.Tick();
            Assert.False(Game.IsActive("NineKingsPvP_NativeMenuScreen"));
            Assert.True(Game.IsActive("MainMenuPanel"));
        }

        [Fact]
        public void PvPScreen_ShowsReadyWhenAlone_AndConnectedWithStartEnabled()
        {
            Game.Reset();
            Assert.True(StandInDebug.Click("PvP1v1MenuButton"));
            Game.Tick();
            string ui = Game.Ui();
            // Alone, the screen shows READY, a disabled Start button, the host-or-join hint and no
            // ping badge.
            Assert.Equal("READY", Game.TextOf("StateBadge"));
            Assert.Contains("StartMatchBtn [button, disabled]", ui);
            Assert.Equal("Host or join a friend to play.", Game.TextOf("FooterHint"));
            Assert.False(Game.IsActive("PingBadge"));

            // After Game.Connect the badge reads CONNECTED, Start is enabled, and the ping and
            // both names come from the connected session.
            Game.Connect();
            Game.Tick();
            ui = Game.Ui();
            Assert.Equal("CONNECTED", Game.TextOf("StateBadge"));
            Assert.Contains("StartMatchBtn [button]", ui);
            Assert.Equal("Ready! Pick your King to begin.", Game.TextOf("FooterHint"));
            Assert.Equal("42 ms", Game.TextOf("PingBadge"));
            Assert.Contains("Tester   vs   Rival", ui);

            Assert.True(StandInDebug.Click("StartMatchBtn"));
            Game.Tick(2);
            Assert.Equal("KingSelection", Core.GameStandIn.SceneName);
        }

        [Fact]
        public void InMatch_BannerShowsPhase_F9TogglesTheDrawer()
        {
            Game.Reset();
            Game.StartMatch();
            // With the default three-year interval the first clash is Y3, and both sides start on
            // 5 hearts.
            Assert.Equal("Hearts 5-5  |  Clash Y3", Game.TextOf("BannerText"));
            Assert.False(Game.IsActive("PvPInMatchPanel"));

            // F9 opens and shuts the drawer, and MenuToggleBtn opens it as well.
            Keyboard.PressForOneFrame(Key.F9);
            Game.Tick();
            Assert.True(Game.IsActive("PvPInMatchPanel"));
            Assert.Equal("vs Rival", Game.TextOf("Matchup"));
            Assert.Equal("Clash: Every 3y  |  Knight  |  Draw", Game.TextOf("RulesSummary"));
            Keyboard.PressForOneFrame(Key.F9);
            Game.Tick();
            Assert.False(Game.IsActive("PvPInMatchPanel"));
            Assert.True(StandInDebug.Click("MenuToggleBtn"));
            Game.Tick();
            Assert.True(Game.IsActive("PvPInMatchPanel"));

            // A clash year waiting for the opponent: the banner says so and offers Force Start.
            Game.PlayPvEYear("Spearmen", 2);
            Game.PlayPvEYear("Farm", 0);
            Core.GameStandIn.StartBattle();
            Game.Tick();
            Assert.Equal(PvPTurnPhase.ClashWaitingForOpponent, Game.Ctrl.TurnPhase);
            Assert.Equal("Y3 Clash  |  Rival: Building...", Game.TextOf("BannerText"));
            Assert.True(StandInDebug.Click("ForceStartBtn"));
            Game.TickUntil(() => Game.Ctrl.TurnPhase == PvPTurnPhase.ClashInBattle, 8, "the forced clash");
            Assert.Equal("Y3 vs Rival  |  Hearts 5-5", Game.TextOf("BannerText"));

            // The game's font, first found when the main menu comes back, reaches the texts built before it.
            var banner = StandInDebug.FindActive("BannerText").GetComponentInChildren<TMPro.TMP_Text>(true);
            var font = ScriptableObject.CreateInstance<TMPro.TMP_FontAsset>();
            TMPro.TMP_Settings.s_Instance = ScriptableObject.CreateInstance<TMPro.TMP_Settings>();
            TMPro.TMP_Settings.s_Instance.m_defaultFontAsset = font;
            Game.LoadScene("MainMenu");
            Game.TickFor(0.6);
            Assert.Same(font, banner.font);
        }
    }
}
