using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using _9_Kings_Mod.Gameplay;
using _9_Kings_Mod.Networking;
using Core;
using UnityEngine;
using Xunit;

namespace PvPMod.Tests
{
    /// <summary>
    /// The program, started once per test process the way the runner starts it: the mod's
    /// Plugin.Load(), then the game's start-up, then frames at about 60 per second.
    /// </summary>
    internal static class Game
    {
        private static bool _booted;

        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int SetNativeEnv(string name, string value, int overwrite);

        private static void Boot()
        {
            if (_booted) return;
            _booted = true;
            // The native Steam stand-in reads these with getenv at SteamAPI_Init.
            string dir = Path.Combine(Path.GetTempPath(), "pvp-steam-inproc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch { } };
            SetNativeEnv("STEAM_STANDIN_DIR", dir, 1);
            SetNativeEnv("STEAM_STANDIN_ID", "76561198000004242", 1);
            SetNativeEnv("STEAM_STANDIN_NAME", "Tester", 1);
            UnityEngine.Debug.StandInEcho = false;
            new _9_Kings_Mod.Plugin().Load();
            GameStandIn.Boot();
            Tick(3);
        }

        public static PvPMatchController Ctrl => PvPMatchController.Instance;

        /// <summary>Runs n frames, paced at about 60 per second of wall-clock time.</summary>
        public static void Tick(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                PlayerLoopStandIn.Tick();
                Thread.Sleep(16);
            }
        }

        public static void TickFor(double seconds)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds) Tick();
        }

        /// <summary>Runs frames until the condition holds; fails after the timeout.</summary>
        public static void TickUntil(Func<bool> done, double seconds, string what)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.Elapsed.TotalSeconds > seconds) Assert.Fail($"timed out after {seconds}s waiting for {what}; {GameStandIn.Status()}; phase {Ctrl.TurnPhase}");
                Tick();
            }
        }

        /// <summary>
        /// A known state: no match, no override, default rules, the main menu shown.
        /// </summary>
        public static void Reset()
        {
            Boot();
            if (Ctrl.IsMatchActive) Ctrl.EndMatch("test reset");
            PvPTransportHost.ClearOverride();
            Ctrl.SetPvPModeArmed(false);
            var r = Ctrl.Rules;
            r.Mode = PvPGameMode.BuildAndClash; r.ClashInterval = 3; r.StartingHearts = 5; r.ForceAutoAttackOnClash = true;
            r.TieBreaker = PvPTieBreakerMode.DrawOnDoubleWin; r.UseSharedSeed = false; r.PvEDifficultyIndex = 2;
            Time.timeScale = 1f;
            GameplayUI_ChangeSpeedView.SavedPreference = GameplayUI_ChangeSpeedView.Speed._1x;
            LoadScene("MainMenu");
        }

        public static void LoadScene(string name)
        {
            Core.Scene.Begin(name).Load();
            Tick(3);
            Assert.Equal(name, GameStandIn.SceneName);
        }

        /// <summary>A connected opponent through the transport override (arms the mode; a host sends MatchConfig).</summary>
        public static TestTransport Connect(bool isHost = true)
        {
            var t = new TestTransport { IsHost = isHost };
            PvPTransportHost.SetOverride(t);
            Tick();
            return t;
        }

        /// <summary>King Selection, pick a king, Gameplay loaded and started.</summary>
        public static void PickKing(string king = "King_Ash")
        {
            LoadScene("KingSelection");
            Assert.True(GameStandIn.PickKing(king));
            TickUntil(() => GameStandIn.SceneName == "Gameplay" && GameplayInterface.GameplayUI.PlacingView != null
                && GameplayInterface.GameplayUI.PlacingView.gameObject.activeInHierarchy, 3, "the Gameplay scene");
            Tick(2);
        }

        /// <summary>A connected host with the mode armed picks a king: a match in year 1.</summary>
        public static TestTransport StartMatch(string king = "King_Ash")
        {
            var t = Connect();
            PickKing(king);
            Assert.True(Ctrl.IsMatchActive);
            return t;
        }

        /// <summary>Plays a PvE year by placing a card; ends it with the outcome and closes the shop.</summary>
        public static void PlayPvEYear(string card, int troops, bool win = true)
        {
            StringAssert(GameStandIn.Place(card, troops), "battle running");
            StringAssert(GameStandIn.EndWave(win, 20f), "ended");
            StringAssert(GameStandIn.HideShop(), "shop closed");
            Tick(2);
        }

        /// <summary>The opponent's side of a clash: the local snapshot sent back, then Ready.</summary>
        public static void AnswerClash(TestTransport t, int year)
        {
            t.Deliver(PvPPacketType.KingdomSnapshot, t.Last(PvPPacketType.KingdomSnapshot));
            t.Deliver(PvPPacketType.ReadyState, "wave=" + year);
        }

        public static string Ui() => StandInDebug.DescribeActiveTree();

        /// <summary>The text of the first TMP text at or under the first active object with that name.</summary>
        public static string TextOf(string name)
        {
            var go = StandInDebug.FindActive(name);
            Assert.True(go != null, $"no active '{name}' in\n{Ui()}");
            return go.GetComponentInChildren<TMPro.TMP_Text>(true)?.text;
        }

        public static bool IsActive(string name) => StandInDebug.FindActive(name) != null;

        public static void StringAssert(string actual, string expectedPart) => Assert.Contains(expectedPart, actual);
    }

    /// <summary>A connected opponent link that records what the controller sends and delivers packets to it.</summary>
    internal sealed class TestTransport : IPvPTransport
    {
        private uint _seq;
        public string TransportName => "Test";
        public PvPConnectionState State { get; set; } = PvPConnectionState.Connected;
        public bool IsHost { get; set; } = true;
        public string OpponentName { get; set; } = "Rival";
        public int LastPingMs { get; set; } = 42;
        public readonly List<(PvPPacketType Type, string Text)> Sent = new List<(PvPPacketType, string)>();

        public event Action<ulong, string> OnOpponentJoined;
        public event Action<ulong> OnOpponentLeft;
        public event Action<PvPPacket> OnPacketReceived;

        public bool SendText(PvPPacketType type, string text, bool compress = false)
        {
            Sent.Add((type, text));
            return true;
        }

        public void Deliver(PvPPacketType type, string text) =>
            OnPacketReceived?.Invoke(new PvPPacket(type, ++_seq, Encoding.UTF8.GetBytes(text)));

        public void RaiseJoined() => OnOpponentJoined?.Invoke(9001UL, OpponentName);
        public void RaiseLeft() => OnOpponentLeft?.Invoke(9001UL);

        public string Last(PvPPacketType type)
        {
            var hit = Sent.LastOrDefault(s => s.Type == type);
            Assert.True(hit.Text != null, $"nothing of type {type} was sent; sent: {string.Join(", ", Sent.Select(s => s.Type))}");
            return hit.Text;
        }

        public int Count(PvPPacketType type) => Sent.Count(s => s.Type == type);
    }
}
