/*
 * Runs two games side by side that share one Steam directory under different IDs and names. Each
 * game is driven by text commands, and each step waits for a regex match in that game's log,
 * returning the match so values such as the lobby ID can be read back. The constructor brings both
 * games to the PvP screen, and Dispose shuts both down after every test. The tests cover joining
 * by a copied lobby ID, the friends list and invites, and a full Every-Year Duel through match
 * over and rematch.
 */
using System;
using Xunit;

namespace PvPMod.Tests
{
    /// <summary>
    /// Two running games on one machine, each with its own Steam identity, played through the
    /// runner's commands the way a person plays them.
    /// </summary>
    public sealed class RunnerTests : IDisposable
    {
        private readonly string _steamDir = Runner.NewSteamDir();
        private readonly Runner _alice;
        private readonly Runner _bob;

        public RunnerTests()
        {
            // Both runners get the same directory but a distinct numeric ID and display name, and
            // the verify and score lines later in the tests are matched against those names.
            _alice = new Runner(_steamDir, 1001, "Alice");
            _bob = new Runner(_steamDir, 1002, "Bob");
            foreach (var p in new[] { _alice, _bob })
            {
                // Each game must log Steam ready before its first click, so both are on the PvP
                // screen before any test body runs.
                p.Expect(@"Steam ready: ");
                p.Do("click PvP1v1MenuButton", @"clicked PvP1v1MenuButton");
            }
        }

        public void Dispose()
        {
            _alice.Dispose();
            _bob.Dispose();
        }

        /// <summary>Alice hosts, Bob joins by the ID Alice copied; both verify each other.</summary>
        private string HostAndJoin()
        {
            _alice.Do("click HostBtn", "clicked HostBtn");
            // The lobby ID is read from the host's log and must equal what CopyBtn put on the
            // clipboard, so the guest joins with exactly the copied text.
            string lobby = _alice.Expect(@"Hosted 1v1 lobby: (\d+)").Groups[1].Value;
            _alice.Do("wait 0.2", "waiting");
            _alice.Do("click CopyBtn", "clicked CopyBtn");
            Assert.Equal(lobby, _alice.Do("clip", @"clipboard: (\S*)").Groups[1].Value);

            // The clip command sets the guest's clipboard, which JoinIdBtn then reads as the lobby
            // to join.
            _bob.Do("clip " + lobby, "clipboard:");
            _bob.Do("click JoinIdBtn", "clicked JoinIdBtn");
            // Each side must log the other as verified, so the handshake has run both ways before
            // the caller goes on.
            _bob.Expect(@"Verified Alice on Nine Kings 1v1 PvP v0.2.1");
            _alice.Expect(@"Verified Bob on Nine Kings 1v1 PvP v0.2.1");
            return lobby;
        }

        [Fact]
        public void HostJoinByIdPingAndLeave()
        {
            // Text that is not a lobby ID joins nothing and shows the hint.
            _bob.Do("clip not-a-lobby", "clipboard:");
            _bob.Do("click JoinIdBtn", "clicked JoinIdBtn");
            // Clipboard text that is not a lobby ID joins nothing and leaves the hint on the
            // guest's screen.
            Assert.Contains("Copy a friend's Lobby ID first", _bob.Ui());

            string lobby = HostAndJoin();
            // Once joined, the host logs a pong with its round-trip time. The guest's wait lets
            // its screen catch up before both UIs are read.
            _alice.Expect(@"Pong received: \d+ ms RTT");
            _bob.Do("wait 0.3", "waiting");

            string aliceUi = _alice.Ui();
            Assert.Contains("Lobby ID: " + lobby, aliceUi);
            // Ui() returns the widget tree as text; these patterns match a badge's name, its Frame
            // and its quoted label, with any whitespace between.
            Assert.Matches(@"StateBadge\s+Frame\s+Label ""CONNECTED""", aliceUi);
            Assert.Matches(@"PingBadge\s+Frame\s+Label ""\d+ ms""", aliceUi);
            Assert.Contains("Alice   vs   Bob", aliceUi);
            Assert.Matches(@"StartMatchBtn \[button\]", aliceUi);
            Assert.Contains("RoleBadge", _bob.Ui());
            Assert.Contains(@"Label ""GUEST""", _bob.Ui());

            _bob.Do("click LeaveBtn", "clicked LeaveBtn");
            // Either log line is accepted, because the departure may show up as a lobby leave or
            // as a Disconnect packet.
            _alice.Expect(@"Opponent left lobby \(Bob\)|Bob sent Disconnect");
            _alice.Do("wait 0.3", "waiting");
            // After the guest leaves, the host drops back to IN LOBBY and the guest to READY.
            Assert.Matches(@"StateBadge\s+Frame\s+Label ""IN LOBBY""", _alice.Ui());
            Assert.Matches(@"StateBadge\s+Frame\s+Label ""READY""", _bob.Ui());
        }

        [Fact]
        public void FriendsLobbyListAndInvite()
        {
            _alice.Do("click HostBtn", "clicked HostBtn");
            string lobby = _alice.Expect(@"Hosted 1v1 lobby: (\d+)").Groups[1].Value;

            // Bob finds Alice's lobby among his friends and joins it from her row.
            _bob.Do("click FindFriendsBtn", "clicked FindFriendsBtn");
            // FindFriendsBtn lists friends who are in a Steam lobby. The single row, Friend_0, is
            // the host, and clicking it joins her lobby.
            _bob.Expect(@"Found 1 friend\(s\) in a Steam lobby");
            _bob.Do("wait 0.2", "waiting");
            Assert.Matches(@"Friend_0\s+Name ""Alice""", _bob.Ui());
            _bob.Do("click Friend_0", "clicked Friend_0");
            _bob.Expect(@"Joining lobby " + lobby);
            _alice.Expect(@"Verified Bob");

            // Bob leaves; Alice invites him and the accepted invite joins him again.
            _bob.Do("click LeaveBtn", "clicked LeaveBtn");
            _alice.Expect(@"Opponent left lobby|Bob sent Disconnect");
            // Once the guest has left, the host's invite is accepted on the guest side and joins
            // the same lobby ID again.
            _alice.Do("click InviteBtn", "clicked InviteBtn");
            _bob.Expect(@"Steam invite accepted from Alice -> joining lobby " + lobby);
            _alice.Expect(@"Verified Bob");
        }

        [Fact]
        public void MatchPlayedThroughClashYearsToMatchOverAndRematch()
        {
            HostAndJoin();
            // One FormatBtn press on the host switches to Every-Year Duel, and the guest must log
            // the synced config before either starts.
            _alice.Do("click FormatBtn", "clicked FormatBtn");
            _bob.Expect(@"Synced MatchConfig: Every-Year Duel");

            foreach (var p in new[] { _alice, _bob })
            {
                // Both players must press Start and load KingSelection before any king is picked.
                p.Do("click StartMatchBtn", "clicked StartMatchBtn");
                p.Expect("Scene KingSelection loaded");
            }
            _alice.Do("king Ash", "picked");
            _bob.Do("king Brine", "picked");

            // Every year is a clash; Alice defends each one and Bob's castle falls, so Bob loses a
            // heart a year until he has none.
            for (int year = 1; year <= 5; year++)
            {
                _alice.Expect(@"Placing view shown");
                _bob.Expect(@"Placing view shown");
                // Each year both players place troops; after that, each waits for the opponent's
                // board to be rebuilt before combat launches.
                _alice.Do("place Knights 5", "placed");
                _bob.Do("place Archers 4", "placed");
                // The opponent's board is rebuilt from Bob's snapshot, its troops ringed in red.
                if (year == 1) _alice.Expect(@"Sample Enemy Foot Ring: troop=Archers_0", 40);
                _alice.Expect(@"Opponent Clash board READY .* launching combat", 40);
                _bob.Expect(@"Opponent Clash board READY .* launching combat", 40);
                // The host wins and the guest loses every wave, so after year 2 the host's line
                // reads You 5 - 3 and the guest's You 3 - 5.
                _alice.Do("endwave win 20", "ended");
                _bob.Do("endwave lose 30", "ended");
                _alice.Expect($@"ARBITER: Clash Y{year} WON! .* You 5 - {5 - year} Opponent");
                _bob.Expect($@"ARBITER: Clash Y{year} LOST! .* You {5 - year} - 5 Opponent");
                // The shop is hidden between years before the next placing view is expected. After
                // the fifth clash there is no next year.
                if (year < 5)
                {
                    _alice.Do("hideshop", "");
                    _bob.Do("hideshop", "");
                }
            }

            // Five lost clashes take all 5 of the guest's hearts, ending the match on Year 5, and
            // the host's modal history reaches HistoryRow_4.
            _alice.Expect(@"MATCH OVER: Victory \(Bob ran out of Hearts on Year 5!\)");
            _bob.Expect(@"MATCH OVER: Defeat");
            _alice.Do("wait 0.3", "waiting");
            string modal = _alice.Ui();
            Assert.Contains(@"Headline ""1v1 VICTORY!""", modal);
            Assert.Contains("HistoryRow_4", modal);

            // A rematch takes both players. The guest's request is shown to the host, and only
            // after the host also presses RematchBtn do both load KingSelection again.
            _bob.Do("click RematchBtn", "clicked RematchBtn");
            _alice.Expect(@"Opponent requested a Rematch!");
            _alice.Do("wait 0.3", "waiting");
            Assert.Contains("is ready for a Rematch!", _alice.Ui());
            _alice.Do("click RematchBtn", "clicked RematchBtn");
            _alice.Expect("Scene KingSelection loaded");
            _bob.Expect("Scene KingSelection loaded");
        }
    }
}
