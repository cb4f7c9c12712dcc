/*
 * Checks the mod's guards from inside a running game. Each test resets the shared static state
 * with Game.Reset and reaches a battle through Game.StartMatch or Game.PickKing plus
 * GameStandIn.StartBattle. It then calls the game's own entry points and checks whether the
 * controller in Game.Ctrl lets them through. The checks cover repeated combat starts and
 * multiplayer screens, the stalemate timing gates, and blocking of official server traffic and
 * achievements around a match. They also cover where the castle aims during a clash. Wave,
 * Game.Ctrl and GameplayUI are singletons shared by every test, so Game.Reset must come first in
 * each one.
 */
using System.Linq;
using _9_Kings_Mod.Gameplay;
using Core;
using Core.Entities;
using Core.Kingdoms;
using GameplayInterface;
using MultiplayerSystems;
using StalemateSystem;
using UnityEngine;
using Xunit;

namespace PvPMod.Tests
{
    /// <summary>J18 (combat guards), J19 (official server shield) and the castle auto-aim of clashes.</summary>
    public class GuardTests
    {
        /// <summary>Calls the game's StartCombat again and both multiplayer screens; returns what ran.</summary>
        private static (bool startCombatRan, bool screenShown, bool leaderboardShown) PokeGameInBattle()
        {
            // EntitiesCanAct is cleared first so it works as a marker: it reads true afterwards
            // only if StartCombat got far enough to set it again.
            Wave.Data.EntitiesCanAct = false;
            Wave.Instance.StartCombat(false);
            GameplayUI.MultiplayerScreen.Show();
            GameplayUI.Leaderboard.Show();
            // The tuple is compared as a whole, so its order matters: combat ran, screen active,
            // leaderboard active.
            return (Wave.Data.EntitiesCanAct, GameplayUI.MultiplayerScreen.gameObject.activeSelf, GameplayUI.Leaderboard.gameObject.activeSelf);
        }

        [Fact]
        public void InAMatch_DuplicateStartCombatAndMultiplayerScreensBlocked_OutsideTheyRun()
        {
            Game.Reset();
            Game.StartMatch();
            GameStandIn.StartBattle();
            Assert.True(Wave.Data.CombatOn);
            // Combat is on, yet inside a match all three calls are held back, so every flag stays
            // false.
            Assert.Equal((false, false, false), PokeGameInBattle());

            // After a reset, picking a king alone leaves no match active, and the same three calls
            // then all run.
            Game.Reset();
            Game.PickKing();
            Assert.False(Game.Ctrl.IsMatchActive);
            GameStandIn.StartBattle();
            Assert.Equal((true, true, true), PokeGameInBattle());
        }

        [Fact]
        public void Stalemate_HeldUntil120sWithTroopsAlive_45sWithNone()
        {
            Game.Reset();
            Game.StartMatch();
            GameStandIn.StartBattle();
            var stalemate = StalemateManager.Instance;
            // Enemies must be alive here because the first two gate checks use the longer limit
            // that applies while troops remain.
            Assert.True(Wave.EnemiesAlive > 0);

            // The controller's two gates (activation, per-frame update) for the game's calls.
            (bool, bool) Gates(float battleSeconds)
            {
                // Only the battle duration changes between calls, and the gates read it together
                // with whether enemies are alive.
                Wave.CurrentBattleDuration = battleSeconds;
                return (Game.Ctrl.ShouldAllowStalemateActivation(stalemate), Game.Ctrl.ShouldAllowStalemateUpdate());
            }

            // With troops alive the gates stay shut at 100 s and open at 121 s, just past 120.
            Assert.Equal((false, false), Gates(100f));
            Assert.Equal((true, true), Gates(121f));
            // Deactivating every enemy switches to the 45 s limit, so 40 s is held and 46 s
            // passes.
            foreach (var e in Wave.Enemies.ToArray()) e.gameObject.SetActive(false);
            Assert.Equal((false, false), Gates(40f));
            Assert.Equal((true, true), Gates(46f));

            // Through the game's own call: held leaves no stalemate up, allowed raises it.
            Wave.CurrentBattleDuration = 40f;
            // OnEnableStalemate is the game's own activation call; at 40 s with no troops the gate
            // refuses it, so neither the flag nor the banner appears.
            stalemate.OnEnableStalemate();
            Assert.False(Wave.Data.StalemateActive);
            Assert.False(GameplayUI.Stalemate.gameObject.activeSelf);
            Wave.CurrentBattleDuration = 46f;
            // At 46 s the same call is allowed and raises both the flag and the banner.
            stalemate.OnEnableStalemate();
            Assert.True(Wave.Data.StalemateActive);
            Assert.True(GameplayUI.Stalemate.gameObject.activeSelf);
        }

        [Fact]
        public void OfficialServerShield_TokenSubmitMissionBlocked_RequestsAbortedInAndAfterMatch_AchievementsOnlyInMatch()
        {
            Game.Reset();
            string other = "https://example.org/news";
            // Outside a match and its 15 s after-match window.
            Game.TickUntil(() => !Game.Ctrl.ShouldBlockOfficialServers, 17, "the after-match shield window to pass");
            // With no shield an unrelated address reaches the request itself and ends in a
            // connection error, while the multiplayer health route is aborted even then.
            Game.StringAssert(GameStandIn.WebRequest(other), "ConnectionError");
            Game.StringAssert(GameStandIn.WebRequest(MultiplayerRoutes.HealthUrl), "aborted");
            Assert.Equal("achievement ACH_TEST unlocked", GameStandIn.Achievement("ACH_TEST"));

            // The token count is read first so the refusal can be shown to issue none.
            int tokens = Multiplayer.TokensIssued;
            Assert.Equal("no auth token (refused)", GameStandIn.RequestToken()); // false, and no token
            Assert.Equal(tokens, Multiplayer.TokensIssued);
            // Submitting a run and saving mission settings are refused even outside a match.
            Assert.Equal("run not submitted", GameStandIn.SubmitRun());
            Assert.Equal("mission settings not saved", GameStandIn.SaveMission());

            // Inside a match every request is aborted, the unrelated one too, and achievements are
            // held back.
            Game.StartMatch();
            Game.StringAssert(GameStandIn.WebRequest(other), "aborted");
            Assert.Equal("achievement ACH_TEST not unlocked", GameStandIn.Achievement("ACH_TEST"));

            // After EndMatch the request block lasts through the after-match window, but
            // achievements unlock again at once.
            Game.Ctrl.EndMatch("test");
            Game.StringAssert(GameStandIn.WebRequest(other), "aborted");
            Assert.Equal("achievement ACH_TEST unlocked", GameStandIn.Achievement("ACH_TEST"));
        }

        [Fact]
        public void ClashCastleAutoAim_AimsAtTheOpponentCluster_FallsBackWithNoOpposingTroop()
        {
            // Years 1-3 build Spearmen 5, a Farm and a Tower on areas 0-2; the year-4 clash starts
            // with Archers 1 on area 3, which leaves the archer more than 2 units from the spearmen.
            Game.Reset();
            // ClashInterval 4 makes year 4 the first clash, after three PvE years.
            Game.Ctrl.Rules.ClashInterval = 4;
            var link = Game.StartMatch();
            Game.PlayPvEYear("Spearmen", 5);
            Game.PlayPvEYear("Farm", 0);
            Game.PlayPvEYear("Tower", 0);
            GameStandIn.Place("Archers", 1);
            Game.AnswerClash(link, 4);
            Game.TickUntil(() => Game.Ctrl.TurnPhase == PvPTurnPhase.ClashInBattle && Wave.Data.CombatOn, 8, "the clash");
            // The opponent's troops are picked by IsMultiplayerEnemy and split by area: enemy area
            // 0 must hold exactly the five spearmen and area 3 exactly one troop.
            var opponent = Wave.Enemies.ToArray().OfType<Troop>().Where(t => t.IsMultiplayerEnemy).ToList();
            var cluster = opponent.Where(t => t.Area == KingdomAreaManager.multiplayerEnemyAreas[0]).ToList();
            var loner = Assert.Single(opponent, t => t.Area == KingdomAreaManager.multiplayerEnemyAreas[3]);
            Assert.Equal(5, cluster.Count);
            // The expected aim is the mean position of the five spearmen, each counting one fifth.
            float cx = cluster.Average(t => t.transform.position.x), cy = cluster.Average(t => t.transform.position.y);

            // _autoAttackPosition is the delegate that yields the castle's aim, so invoking it
            // gives the aim for the enemies present now.
            var aim = Wave.PlayerBase._autoAttackPosition.Invoke();
            // Precision 3 compares to three decimals, which absorbs float rounding in the average.
            Assert.Equal(cx, aim.x, 3);
            Assert.Equal(cy, aim.y, 3);
            // The loner lies more than 2 units from the aim, so hitting the cluster is not the
            // same as aiming at the nearest opposing troop.
            Assert.True(Vector3.Distance(aim, loner.transform.position) > 2f);

            // No opposing troop left, only two PvE stragglers (not the castle's targets): the game's
            // own aim, which is its first alive enemy.
            foreach (var t in opponent) t.gameObject.SetActive(false);
            // The stragglers spawn at local x 4 and 5 under the wave's transform. The default aim
            // takes the first alive enemy, so its x is the transform's x plus 4.
            foreach (float x in new[] { 4f, 5f })
                Wave.Enemies.Add(Entity.Spawn<Troop>("Straggler", Wave.Instance.transform, new Vector3(x, 3f, 0f), true, false));
            aim = Wave.PlayerBase._autoAttackPosition.Invoke();
            // Matching DefaultAim shows the aim goes back to the game once no opposing troop is
            // active.
            Assert.Equal(Wave.PlayerBase.DefaultAim(), aim);
            Assert.Equal(Wave.Instance.transform.position.x + 4f, aim.x, 3);
        }
    }
}
