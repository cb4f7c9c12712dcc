/*
 * Checks the match rules at the controller and wire level. The host's settings buttons each change
 * a label and send exactly one MatchConfig. A guest cannot change the rules but takes a host
 * MatchConfig in place. Clash years follow the mode and interval, and ApplyFromWire keeps current
 * values for tokens it cannot use. The scenario tests start from Game.Reset and Game.Connect,
 * click by object name, then call Game.Tick before asserting; the last two tests use PvPMatchRules
 * with no game at all.
 */
using System.Linq;
using _9_Kings_Mod.Gameplay;
using _9_Kings_Mod.Networking;
using UnityEngine;
using Xunit;

namespace PvPMod.Tests
{
    /// <summary>J10 (match settings), J11 (arm 1v1) and the rules they rest on.</summary>
    public class RulesTests
    {
        [Fact]
        public void Host_SettingsButtonsChangeLabelsAndSendEachChangeAsMatchConfig()
        {
            Game.Reset();
            var t = Game.Connect(isHost: true);
            // Connecting as host already sends a MatchConfig carrying armed=1, so the count inside
            // Press starts from a nonzero baseline.
            Assert.Contains("armed=1", t.Last(PvPPacketType.MatchConfig));
            Assert.True(StandInDebug.Click("PvP1v1MenuButton"));
            Game.Tick();

            // Each press must add exactly one MatchConfig: a button that sends twice or not at all
            // fails the count. The label and wire checks show that the change reached both the UI
            // and the payload.
            void Press(string button, string label, string wire)
            {
                int before = t.Count(PvPPacketType.MatchConfig);
                Assert.True(StandInDebug.Click(button), button);
                Game.Tick();
                Assert.Equal(label, Game.TextOf(button));
                Assert.Equal(before + 1, t.Count(PvPPacketType.MatchConfig));
                Assert.Contains(wire, t.Last(PvPPacketType.MatchConfig));
            }

            Press("FormatBtn", "Clash: Every Year", "mode=1");
            Press("DiffBtn", "Difficulty: Lord", "diff=3");
            Press("TieBtn", "Tiebreaker: Faster Wins", "tie=1");
            // The seed label shows the last four digits, zero-padded: a SharedSeed of 1234567
            // shows as 4567, and one of 42 as 0042.
            Press("SeedBtn", $"Shop Seed: Shared ({Game.Ctrl.SharedSeed % 10000:D4})", "sharedseed=1");
            int seed = Game.Ctrl.SharedSeed;
            // NewSeedBtn keeps sharedseed=1 in the payload but rolls a different seed; the check
            // after it requires the new value followed by the '|' separator, so a longer seed
            // sharing that prefix cannot pass.
            Press("NewSeedBtn", "New", "sharedseed=1");
            Assert.NotEqual(seed, Game.Ctrl.SharedSeed);
            Assert.Contains("seed=" + Game.Ctrl.SharedSeed + "|", t.Last(PvPPacketType.MatchConfig));

            // J11: Advanced > "1v1 Enabled" toggles the armed flag and syncs it.
            Assert.True(StandInDebug.Click("AdvToggleBtn"));
            Game.Tick();
            Assert.True(StandInDebug.Click("PvPActiveBtn"));
            Game.Tick();
            // The armed flag was on since connect, so one press of PvPActiveBtn turns it off.
            Assert.False(Game.Ctrl.IsPvPModeArmed);
            Assert.Equal("1v1 Enabled: OFF", Game.TextOf("PvPActiveBtn"));
            Assert.Contains("armed=0", t.Last(PvPPacketType.MatchConfig));

            // The host is authoritative: a MatchConfig from the guest is ignored.
            t.Deliver(PvPPacketType.MatchConfig, "mode=0|tie=0|armed=1");
            // Mode stays EveryYearDuel from the FormatBtn press and armed stays false, so neither
            // mode=0 nor armed=1 from the guest's packet took effect.
            Assert.Equal(PvPGameMode.EveryYearDuel, Game.Ctrl.Rules.Mode);
            Assert.False(Game.Ctrl.IsPvPModeArmed);
        }

        [Fact]
        public void Guest_CannotChangeRules_AppliesHostMatchConfig_AndShowsReadOnlySummary()
        {
            Game.Reset();
            var t = Game.Connect(isHost: false);
            // Unlike the host, a guest sends no MatchConfig on connect.
            Assert.Equal(0, t.Count(PvPPacketType.MatchConfig));
            Assert.True(Game.Ctrl.IsPvPModeArmed);

            // rules is held as one reference, so the asserts after the delivery below see the
            // values the packet wrote into that same object.
            var rules = Game.Ctrl.Rules;
            // Every setter is called as a guest; the asserts show the defaults untouched
            // (BuildAndClash, DrawOnDoubleWin, difficulty 2, no shared seed, armed) and no
            // MatchConfig sent.
            Game.Ctrl.CycleGameMode();
            Game.Ctrl.ToggleTieBreaker();
            Game.Ctrl.CyclePvEDifficulty();
            Game.Ctrl.ToggleSharedSeed();
            Game.Ctrl.SetPvPModeArmed(false);
            Assert.Equal(PvPGameMode.BuildAndClash, rules.Mode);
            Assert.Equal(PvPTieBreakerMode.DrawOnDoubleWin, rules.TieBreaker);
            Assert.Equal(2, rules.PvEDifficultyIndex);
            Assert.False(rules.UseSharedSeed);
            Assert.True(Game.Ctrl.IsPvPModeArmed);
            Assert.DoesNotContain(t.Sent, s => s.Type == PvPPacketType.MatchConfig);

            // Keys may arrive in any order; each asserted field is set from its own key, and
            // armed=0 clears the guest's armed flag.
            t.Deliver(PvPPacketType.MatchConfig, "seed=1234567|sharedseed=1|armed=0|mode=1|interval=3|hearts=7|auto=1|tie=1|diff=4");
            Assert.Equal(PvPGameMode.EveryYearDuel, rules.Mode);
            Assert.Equal(PvPTieBreakerMode.BothLoseOnDoubleWin, rules.TieBreaker);
            Assert.Equal(1234567, rules.SharedSeed);
            Assert.True(rules.UseSharedSeed);
            Assert.Equal(7, rules.StartingHearts);
            Assert.Equal(4, rules.PvEDifficultyIndex);
            Assert.False(Game.Ctrl.IsPvPModeArmed);

            Assert.True(StandInDebug.Click("PvP1v1MenuButton"));
            Game.Tick();
            // A guest gets no settings grid, only the role badge, a hearts badge and a read-only
            // summary of the host's values.
            Assert.False(Game.IsActive("HostSettingsGrid"));
            Assert.Equal("GUEST", Game.TextOf("RoleBadge"));
            Assert.Equal("7 Hearts", Game.TextOf("HeartsBadge"));
            // The summary is two lines split by a newline, with two spaces on each side of every
            // bar; the 4567 is 1234567 % 10000.
            Assert.Equal("Clash: Every Year  |  Difficulty: Baron\nTiebreaker: Faster Wins  |  Shop Seed: Shared (4567)", Game.TextOf("SummaryText"));
        }

        [Fact]
        public void ClashYears_FollowTheMode()
        {
            var rules = new PvPMatchRules();
            // With default rules the clash years in 0 to 10 are 3, 6 and 9, so year 0 is never a
            // clash; asked from year 4, the next clash is 6.
            Assert.Equal(new[] { 3, 6, 9 }, Enumerable.Range(0, 11).Where(rules.IsClashWave));
            Assert.Equal(6, rules.GetNextClashWave(4));
            // An interval of 0 is accepted and makes year 1 a clash.
            rules.ClashInterval = 0;
            Assert.True(rules.IsClashWave(1));
            rules.ClashInterval = 3;
            // In EveryYearDuel every year from 1 to 10 clashes whatever the interval, so the next
            // clash from year 4 is year 4 itself.
            rules.Mode = PvPGameMode.EveryYearDuel;
            Assert.Equal(Enumerable.Range(1, 10), Enumerable.Range(0, 11).Where(rules.IsClashWave));
            Assert.Equal(4, rules.GetNextClashWave(4));
        }

        /// <summary>
        /// Each payload holds only tokens that must be ignored: unparsable values and keys, values
        /// out of range, and enum numbers with no defined member. The starting values differ from
        /// the defaults, so a reset to default would fail too.
        /// </summary>
        [Theory]
        [InlineData("seed=abc|mode=x|interval=|hearts=two|tie=?|diff=1.5|=9|junk")] // malformed
        [InlineData("seed=-4|interval=11|hearts=0|diff=16")]                     // out of range
        [InlineData("mode=2|tie=2|hearts=21|interval=0")]                        // undefined enum values
        public void ApplyFromWire_KeepsCurrentValuesForBadTokens(string payload)
        {
            var rules = new PvPMatchRules { Mode = PvPGameMode.EveryYearDuel, ClashInterval = 4, StartingHearts = 6, TieBreaker = PvPTieBreakerMode.BothLoseOnDoubleWin, SharedSeed = 777, PvEDifficultyIndex = 5 };
            rules.ApplyFromWire(payload, out var armed);
            // armed comes back null because no payload carries a usable armed token.
            Assert.Null(armed);
            Assert.Equal(PvPGameMode.EveryYearDuel, rules.Mode);
            Assert.Equal(4, rules.ClashInterval);
            Assert.Equal(6, rules.StartingHearts);
            Assert.Equal(PvPTieBreakerMode.BothLoseOnDoubleWin, rules.TieBreaker);
            Assert.Equal(777, rules.SharedSeed);
            Assert.Equal(5, rules.PvEDifficultyIndex);
        }
    }
}
