/*
 * Drives whole matches through the game's own screens and the transport returned by Game.Connect
 * or Game.StartMatch. Picking a king starts a match, and PvE years run locally. Clash years send a
 * KingdomSnapshot and ReadyState, then resolve hearts from BattleResult packets. Match over,
 * forfeit, quit and restart lead back to the menus. Opponent packets are injected with Deliver,
 * and what the mod sent is read back with Last, Count and Sent. Game.Tick advances frames so scene
 * loads and deferred UI can settle before the next assertion, and each test begins with Game.Reset
 * because the controller, Wave and the UI are static.
 */
using System.Linq;
using _9_Kings_Mod.Gameplay;
using _9_Kings_Mod.Networking;
using Core;
using Core.Kingdoms;
using Core.Entities;
using GameplayInterface;
using MultiplayerSystems;
using UnityEngine;
using Xunit;

namespace PvPMod.Tests
{
    /// <summary>J12–J16: starting a match, PvE and clash years, match over, forfeit and restart.</summary>
    public class MatchFlowTests
    {
        [Fact]
        public void PickingAKing_StartsAMatchWithASyntheticSession_AndSetsUpYear1()
        {
            Game.Reset();
            var t = Game.Connect();
            // StartBtn leads to king selection once two ticks have passed.
            Assert.True(StandInDebug.Click("StartBtn"));
            Game.Tick(2);
            Assert.Equal("KingSelection", GameStandIn.SceneName);
            // The opponent picked first: its king is buffered until the local run starts.
            t.Deliver(PvPPacketType.KingSelected, "King_Dusk");

            // The match becomes active as soon as the king is picked, before the gameplay scene
            // has loaded.
            Assert.True(GameStandIn.PickKing("King_Ash"));
            Assert.True(Game.Ctrl.IsMatchActive);
            // The controller adds a session entry for the opponent under
            // SyntheticOpponentPlayerId, with 5 hearts, the name Rival and the buffered king
            // applied.
            Assert.True(MultiplayerManager.Session.TryGetDataByPlayerId(PvPMatchController.SyntheticOpponentPlayerId, out var run));
            Assert.Equal(5, run.currentHP);
            Assert.Equal("Rival", run.player.username);
            Assert.Equal(3, run.kingId); // King_Dusk
            // For the length of the match the game's own run submission is switched off and its
            // multiplayer stalemate start is pushed to at least 300 s. The end of this test checks
            // that EndMatch restores them.
            Assert.True(Wave.Options.DisableMultiplayerSubmitRun);
            Assert.True(Wave.Options.StalemateStartMultiplayer >= 300f);
            // The local pick goes out to the opponent as a KingSelected packet.
            Assert.Equal("King_Ash", t.Last(PvPPacketType.KingSelected));

            Game.TickUntil(() => GameStandIn.SceneName == "Gameplay" && Game.IsActive("PlacingView"), 3, "Gameplay");
            Game.Tick(2);
            Assert.Equal(PvPTurnPhase.PvEBuilding, Game.Ctrl.TurnPhase);
            Assert.Equal(1, Game.Ctrl.CurrentWaveNumber);
            // PvE years do not run in the game's multiplayer mode, yet the lives already match the
            // match's 5 hearts, and year 1 has 3 enemies.
            Assert.False(Wave.Data.IsMultiplayer);
            Assert.Equal(5, PlayerLife.Instance.HealthPoints);
            Assert.Equal(5, Wave.Data.PlayerMaxLives);
            Assert.Equal(3, Wave.EnemiesAlive);

            // A king picked again mid-run updates the opponent.
            t.Deliver(PvPPacketType.KingSelected, "King_Ember");
            // The run read earlier is updated in place: King_Ember gives kingId 4.
            Assert.Equal(4, run.kingId);

            // Ending the match restores the game's options.
            Game.Ctrl.EndMatch("test");
            Assert.False(Wave.Options.DisableMultiplayerSubmitRun);
            // EndMatch also drops the session, so the opponent entry does not outlive the match.
            Assert.Null(MultiplayerManager.Session);
        }

        [Fact]
        public void PvEYear_StartsAtOnce_LifeUnchanged_DefeatCutsNextShopToOneCard_ThenRestored()
        {
            Game.Reset();
            Game.StartMatch();
            Game.StringAssert(GameStandIn.StartBattle(), "year 1 battle running");
            Assert.Equal(PvPTurnPhase.PvEInBattle, Game.Ctrl.TurnPhase);
            // The game's life changes during a PvE year of the match are skipped (no game over).
            PlayerLife.Instance.SetLife(0, true, false);
            // The life stays at 5 and the end screen stays hidden, so the game over never fires.
            Assert.Equal(5, PlayerLife.Instance.HealthPoints);
            Assert.False(GameplayUI.EndUI.gameObject.activeSelf);

            // A lost PvE year costs no heart, neither the game's life nor LocalHearts; the penalty
            // lands on the next shop instead.
            Game.StringAssert(GameStandIn.EndWave(false, 30f), "Defeat");
            Assert.Equal(5, PlayerLife.Instance.HealthPoints);
            Assert.Equal(5, Game.Ctrl.LocalHearts);
            var shop = GameplayUI.ShopView;
            Assert.True(GameplayUI_ShopView.OnScreen);
            // The penalty shop holds one card, says so in its title and hides the reroll button.
            Assert.Single(shop.m_Cards);
            Assert.Equal("PvE DEFEAT - 1 CARD ONLY", shop.m_Title.text);
            Assert.False(shop.m_RerollButton.gameObject.activeInHierarchy);
            Game.StringAssert(GameStandIn.Reroll(), "reroll unavailable");
            // The reroll count is read first so the blocked call below can be shown to change
            // nothing.
            int rerolls = shop.m_Rerolls;
            shop.Reroll(); // the game's own reroll call is blocked too
            Assert.Equal(rerolls, shop.m_Rerolls);
            Assert.Single(shop.m_Cards);

            // Closing and reopening the shop lifts the penalty: three cards, the plain title and a
            // working reroll.
            Game.StringAssert(GameStandIn.HideShop(), "shop closed");
            Game.Tick();
            Game.StringAssert(GameStandIn.OpenShop(), "(reroll available)");
            Assert.Equal(3, shop.m_Cards.Count);
            Assert.Equal("Shop", shop.m_Title.text);
            Game.StringAssert(GameStandIn.Reroll(), "reroll pressed");
        }

        [Fact]
        public void ClashYear_WaitsForOpponent_RebuildsItsBoard_Launches_AndResolvesHearts()
        {
            Game.Reset();
            var t = Game.StartMatch();
            // Under these rules year 3 is a clash, as the wave number 3 in the sent snapshot shows
            // below.
            Game.PlayPvEYear("Spearmen", 5);
            GameStandIn.Place("Farm", 0);
            // In PvE the player's own speed choice applies, 2x here, and the clash later resets
            // it.
            Assert.True(StandInDebug.Click("Speed2xBtn")); // the player's own speed in PvE
            Assert.Equal(2f, Time.timeScale);
            GameStandIn.EndWave(true, 20f);
            GameStandIn.HideShop();
            Game.Tick(2);

            // Placing a card in the clash year reports held: the phase waits for the opponent and
            // combat does not start.
            Game.StringAssert(GameStandIn.Place("Archers", 1), "held");
            Assert.Equal(PvPTurnPhase.ClashWaitingForOpponent, Game.Ctrl.TurnPhase);
            Assert.False(Wave.Data.CombatOn);
            // The snapshot sent for the clash parses and validates with wave 3, and the ReadyState
            // packet names the same wave.
            Assert.True(SnapshotSerializer.TryDeserializeAndValidate(t.Last(PvPPacketType.KingdomSnapshot), out var sent, out _));
            Assert.Equal(3, sent.WaveData.WaveNumber);
            Assert.Equal("wave=3", t.Last(PvPPacketType.ReadyState));
            // Twenty ticks with no opponent answer do not move the phase, so the wait does not end
            // by itself in that time.
            Game.Tick(20);
            Assert.Equal(PvPTurnPhase.ClashWaitingForOpponent, Game.Ctrl.TurnPhase);

            Game.AnswerClash(t, 3);
            Game.TickUntil(() => Game.Ctrl.TurnPhase == PvPTurnPhase.ClashInBattle && Wave.Data.CombatOn, 8, "the clash to launch");
            Assert.Equal(3, Wave.Data.Wave);
            var enemyAreas = KingdomAreaManager.multiplayerEnemyAreas;
            // The opponent's board is rebuilt on the enemy areas as Spearmen, Farm and Archers.
            // That gives 5 + 1 = 6 troops, the Farm adding none.
            Assert.Equal(new[] { "Spearmen", "Farm", "Archers" }, enemyAreas.Take(3).Select(a => a.PlacedCardName));
            var opponentTroops = Wave.Enemies.ToArray().OfType<Troop>().Where(e => e.IsMultiplayerEnemy).ToList();
            Assert.Equal(6, opponentTroops.Count);
            // Every opponent troop carries a PvPEnemyFootRing child as a marker.
            Assert.All(opponentTroops, tr => Assert.NotNull(tr.transform.Find("PvPEnemyFootRing")));
            // During a clash the castle is forced to auto-attack, and the earlier 2x speed drops
            // back to 1x.
            Assert.True(Wave.PlayerBase.forceAutoAttack);
            Assert.Equal(1f, Time.timeScale); // clash speed: Auto 1x

            Game.StringAssert(GameStandIn.EndWave(true, 25f), "Victory");
            // The local result goes out as won=1 with the duration formatted to two decimals.
            Assert.StartsWith("wave=3|won=1|dur=25.00|", t.Last(PvPPacketType.BattleResult));
            // Hearts wait for both results: after the local win alone the opponent still has 5.
            // Its won=0 report then costs it one heart and costs the local side none.
            Assert.Equal(5, Game.Ctrl.OpponentHearts);
            t.Deliver(PvPPacketType.BattleResult, "wave=3|won=0|dur=30.00|alive=0|total=3");
            Assert.Equal(5, Game.Ctrl.LocalHearts);
            Assert.Equal(4, Game.Ctrl.OpponentHearts);
            // The resolved clash is stored once in ClashHistory with both sides' outcomes.
            var h = Assert.Single(Game.Ctrl.ClashHistory);
            Assert.Equal(3, h.Wave);
            Assert.True(h.LocalWon);
            Assert.False(h.OpponentWon);
            // A duplicate result for a resolved year takes no second heart.
            t.Deliver(PvPPacketType.BattleResult, "wave=3|won=0|dur=30.00|alive=0|total=3");
            Assert.Equal(4, Game.Ctrl.OpponentHearts);
            // Once the clash is resolved the phase returns to PvEBuilding.
            Assert.Equal(PvPTurnPhase.PvEBuilding, Game.Ctrl.TurnPhase);
        }

        [Fact]
        public void UnresolvedEarlierClash_HoldsTheNextClash_UntilItsResultArrives()
        {
            Game.Reset();
            // EveryYearDuel makes every year a clash, year 1 included.
            Game.Ctrl.Rules.Mode = PvPGameMode.EveryYearDuel;
            var t = Game.StartMatch();
            GameStandIn.Place("Spearmen", 3);
            Game.AnswerClash(t, 1);
            Game.TickUntil(() => Game.Ctrl.TurnPhase == PvPTurnPhase.ClashInBattle && Wave.Data.CombatOn, 8, "the year-1 clash");
            // The year-1 result is sent locally, but no opponent result is delivered, so year 1
            // stays unresolved.
            GameStandIn.EndWave(true, 20f);
            GameStandIn.HideShop();
            Game.Tick(2);

            GameStandIn.Place("Knights", 2);
            Game.AnswerClash(t, 2);
            // The opponent has answered year 2, yet after 30 ticks the clash still waits and the
            // banner names the missing Rival Y1 result.
            Game.Tick(30);
            Assert.Equal(PvPTurnPhase.ClashWaitingForOpponent, Game.Ctrl.TurnPhase);
            Assert.Contains("Waiting (Rival Y1)", Game.Ctrl.StatusBanner);

            // The late year-1 result completes the history, and the held year-2 clash then
            // launches.
            t.Deliver(PvPPacketType.BattleResult, "wave=1|won=1|dur=20.20|alive=3|total=3");
            Assert.Single(Game.Ctrl.ClashHistory);
            Game.TickUntil(() => Game.Ctrl.TurnPhase == PvPTurnPhase.ClashInBattle, 8, "the year-2 clash");
        }

        [Fact]
        public void ZeroHearts_EndsTheMatch_ModalInspectResultsAndRematch()
        {
            Game.Reset();
            Game.Ctrl.Rules.Mode = PvPGameMode.EveryYearDuel;
            // With one starting heart a single lost clash ends the match.
            Game.Ctrl.Rules.StartingHearts = 1;
            // The shared seed makes the rematch below send a fresh seed in MatchConfig.
            Game.Ctrl.Rules.UseSharedSeed = true;
            var t = Game.StartMatch();
            GameStandIn.Place("Spearmen", 3);
            Game.AnswerClash(t, 1);
            Game.TickUntil(() => Game.Ctrl.TurnPhase == PvPTurnPhase.ClashInBattle && Wave.Data.CombatOn, 8, "the clash");
            GameStandIn.EndWave(true, 20f);
            // The opponent reports losing year 1, so its only heart drops to 0 and the match ends
            // as a Victory for the local side.
            t.Deliver(PvPPacketType.BattleResult, "wave=1|won=0|dur=30.00|alive=0|total=3");

            Assert.Equal(PvPTurnPhase.MatchOver, Game.Ctrl.TurnPhase);
            Assert.Equal(PvPMatchOutcome.Victory, Game.Ctrl.MatchOutcome);
            // The match-over modal appears only after frames have run.
            Game.Tick(2);
            Assert.True(Game.IsActive("PvPMatchOverModal"));
            Assert.Equal("1v1 VICTORY!", Game.TextOf("Headline"));
            Assert.Equal("Rival ran out of Hearts on Year 1!", Game.TextOf("ReasonText"));
            Assert.StartsWith("You 1  -  0 Rival   |   1 Clashes", Game.TextOf("ScoreText"));
            Assert.StartsWith("Y1: Clash Y1 WON!", Game.TextOf("HistoryRow_0"));

            // Hiding the modal and reopening it with ReopenResultsBtn shows the results stay
            // available after being dismissed.
            Assert.True(StandInDebug.Click("HideModalBtn"));
            Game.Tick(2);
            Assert.False(Game.IsActive("PvPMatchOverModal"));
            Assert.True(StandInDebug.Click("ReopenResultsBtn"));
            Game.Tick(2);
            Assert.True(Game.IsActive("PvPMatchOverModal"));

            t.Deliver(PvPPacketType.RematchReady, "rematch");
            Game.Tick(2);
            // The opponent's RematchReady packet is reflected in the modal's rematch text.
            Assert.Equal("Rival is ready for a Rematch!", Game.TextOf("RematchText"));
            // The seed and the sent count are read first so the next two packets can be checked by
            // index.
            int seed = Game.Ctrl.SharedSeed, sent = t.Sent.Count;
            Assert.True(StandInDebug.Click("RematchBtn"));
            // RematchReady, then the host's new shared seed.
            Assert.Equal((PvPPacketType.RematchReady, "rematch"), t.Sent[sent]);
            Assert.NotEqual(seed, Game.Ctrl.SharedSeed);
            Assert.Equal(PvPPacketType.MatchConfig, t.Sent[sent + 1].Type);
            // The config packet carries the new seed, the shared-seed flag and the armed mode.
            Assert.StartsWith("seed=" + Game.Ctrl.SharedSeed + "|sharedseed=1|armed=1", t.Sent[sent + 1].Text);
            Game.Tick(3);
            // The rematch goes back to king selection with no match active but PvP mode still
            // armed for the next pick.
            Assert.Equal("KingSelection", GameStandIn.SceneName);
            Assert.False(Game.Ctrl.IsMatchActive);
            Assert.True(Game.Ctrl.IsPvPModeArmed);
        }

        [Fact]
        public void ForfeitPacket_AwardsVictory()
        {
            Game.Reset();
            var t = Game.StartMatch();
            // A MatchForfeit packet ends the match at once as a Victory and sets the opponent's
            // hearts to 0.
            t.Deliver(PvPPacketType.MatchForfeit, "wave=1|source=quit");
            Assert.Equal(PvPTurnPhase.MatchOver, Game.Ctrl.TurnPhase);
            Assert.Equal(PvPMatchOutcome.Victory, Game.Ctrl.MatchOutcome);
            Assert.Equal(0, Game.Ctrl.OpponentHearts);
            Assert.Equal("Rival forfeited the match!", Game.Ctrl.MatchOverReason);

            Game.Tick(2);
            Assert.Equal("1v1 VICTORY!", Game.TextOf("Headline"));
            // With no clash completed the history shows its empty message.
            Assert.Equal("No clashes completed before match ended.", Game.TextOf("EmptyHistory"));
            Assert.True(StandInDebug.Click("MainMenuBtn"));
            // MainMenuBtn ends the match right away, and the modal is gone once the main menu has
            // loaded.
            Assert.False(Game.Ctrl.IsMatchActive);
            Game.Tick(3);
            Assert.Equal("MainMenu", GameStandIn.SceneName);
            Assert.False(Game.IsActive("PvPMatchOverModal"));
        }

        [Theory]
        [InlineData("quit")]   // Quit > Quit without saving > Yes
        [InlineData("save")]   // Quit > Save & Quit
        [InlineData("really")] // Quit Run
        public void PauseMenuQuit_SendsForfeit_AndEndsTheMatch(string path)
        {
            Game.Reset();
            var t = Game.StartMatch();
            // Each quit path sends MatchForfeit with wave 1 and its source, then ends the match
            // before the main menu loads.
            Game.StringAssert(GameStandIn.Pause(path), "pressed");
            Assert.StartsWith("wave=1|source=", t.Last(PvPPacketType.MatchForfeit));
            Assert.False(Game.Ctrl.IsMatchActive);
            Assert.False(Wave.Data.IsMultiplayer);
            Game.Tick(3);
            Assert.Equal("MainMenu", GameStandIn.SceneName);
        }

        [Theory]
        [InlineData(false)] // a match in progress: forfeit, then a clean King Selection
        [InlineData(true)]  // after match over: a rematch request
        public void QuickRestartInAMatch_GoesToKingSelectionStillArmed(bool matchOver)
        {
            Game.Reset();
            var t = Game.StartMatch();
            // For a match that has already ended, restart asks for a rematch instead of
            // forfeiting, as the two counts below check.
            if (matchOver) t.Deliver(PvPPacketType.MatchForfeit, "wave=1|source=quit");
            Game.StringAssert(GameStandIn.Pause("restart"), "pressed");
            Assert.Equal(matchOver ? 0 : 1, t.Count(PvPPacketType.MatchForfeit));
            Assert.Equal(matchOver ? 1 : 0, t.Count(PvPPacketType.RematchReady));
            Assert.False(Game.Ctrl.IsMatchActive);
            Game.Tick(4);
            Assert.Equal("KingSelection", GameStandIn.SceneName);
            Assert.True(Game.Ctrl.IsPvPModeArmed);
            // The time scale is back at 1 after the restart.
            Assert.Equal(1f, Time.timeScale);
        }
    }
}
