// Stand-in for the game's assemblies (namespace MultiplayerSystems and the snapshots of Gameplay):
// the asynchronous multiplayer session and run data, the backend routes and calls (auth token, run
// submission, mission settings) and the kingdom snapshots, so the mod's code runs without the game.
// The backend lives on a host name of its own that never resolves; requests go through the Unity
// stand-in's UnityWebRequest, which opens no socket.
using System;
using System.Runtime.CompilerServices;
using Core;
using Core.Entities;
using Core.Kingdoms;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace Gameplay
{
    public class SnapshotWaveData { public int WaveNumber; public int Seed; }
    public class SnapshotKings { public string PlayerKing; }
    public class SnapshotArea { public int Index; public string PlacedCardName; public int TroopQuantity; }

    // A picture of one player's kingdom: year, king and what is placed on each area.
    public class GameSnapshot : Il2CppSystem.Object
    {
        public SnapshotWaveData WaveData;
        public SnapshotKings Kings;
        public int Lives;
        public System.Collections.Generic.List<SnapshotArea> Areas = new();

        public static GameSnapshot CaptureSnapshot()
        {
            var data = Wave.Data;
            if (data == null) return null;
            var s = new GameSnapshot
            {
                WaveData = new SnapshotWaveData { WaveNumber = data.Wave, Seed = data.Seed },
                Kings = new SnapshotKings { PlayerKing = data.King?.name },
                Lives = PlayerLife.Instance != null ? PlayerLife.Instance.HealthPoints : data.PlayerLives,
            };
            var areas = KingdomAreaManager.areas;
            for (int i = 0; areas != null && i < areas.Length; i++)
            {
                var a = areas[i];
                if (a == null) continue;
                s.Areas.Add(new SnapshotArea { Index = i, PlacedCardName = a.HasPlaced ? a.PlacedCardName : null, TroopQuantity = a.HasPlaced ? a.TroopQuantity : 0 });
            }
            return s;
        }
    }

    public static class GameSnapshotFiles
    {
        public static bool TryValidateSnapshotData(GameSnapshot snapshot, out string error)
        {
            error = snapshot == null ? "Snapshot is null."
                : snapshot.WaveData == null ? "Snapshot has no wave data."
                : snapshot.Areas == null ? "Snapshot has no areas."
                : snapshot.WaveData.WaveNumber < 0 ? "Snapshot has a negative year." : null;
            for (int i = 0; error == null && i < snapshot.Areas.Count; i++)
                if (snapshot.Areas[i] != null && snapshot.Areas[i].TroopQuantity < 0) error = $"Area {i} has a negative troop quantity.";
            return error == null;
        }
    }
}

namespace MultiplayerSystems
{
    using Gameplay;

    public class PlayerProfileData : Il2CppSystem.Object
    {
        public int playerId;
        public string username;
    }

    // The snapshots of one run, one per year played; FinalSnapshot is the last board.
    public class MultiplayerGameSnapshots : Il2CppSystem.Collections.Generic.List<GameSnapshot>
    {
        public GameSnapshot FinalSnapshot;
        public static bool HasRequiredSnapshotData(GameSnapshot snapshot) =>
            snapshot != null && snapshot.Kings != null && !string.IsNullOrEmpty(snapshot.Kings.PlayerKing) && snapshot.Areas != null;
    }

    public class MultiplayerRunData : Il2CppSystem.Object
    {
        public int runId, playerId, yearPlayed, finalPosition, kingId, currentHP;
        public string gameVersion;
        public MultiplayerGameSnapshots snapshot;
        public PlayerProfileData player;
    }

    // The other players' runs this run plays against, with their lists from the backend.
    public class MultiplayerSession : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<MultiplayerRunData> runs;
        public Il2CppStringArray bannedCardIds, modifierIds, eventIds, messages;
        public bool OpponentDiedThisWave;

        public MultiplayerSession(Il2CppReferenceArray<MultiplayerRunData> runs, Il2CppStringArray bannedCardIds, Il2CppStringArray modifierIds,
            Il2CppStringArray eventIds, Il2CppStringArray messages)
        {
            this.runs = runs;
            this.bannedCardIds = bannedCardIds;
            this.modifierIds = modifierIds;
            this.eventIds = eventIds;
            this.messages = messages;
        }

        public bool TryGetDataByPlayerId(int playerId, out MultiplayerRunData data)
        {
            data = null;
            for (int i = 0; runs != null && i < runs.Length; i++)
                if (runs[i] != null && runs[i].playerId == playerId) { data = runs[i]; return true; }
            return false;
        }

        // The opponent faced now: the first run still alive.
        public MultiplayerRunData CurrentOpponent
        {
            get
            {
                for (int i = 0; runs != null && i < runs.Length; i++)
                    if (runs[i] != null && runs[i].currentHP > 0) return runs[i];
                return runs != null && runs.Length > 0 ? runs[0] : null;
            }
        }

        public bool AllOpponentsDead
        {
            get
            {
                for (int i = 0; runs != null && i < runs.Length; i++)
                    if (runs[i] != null && runs[i].currentHP > 0) return false;
                return true;
            }
        }

        public void OnOpponentBeaten()
        {
            var r = CurrentOpponent;
            if (r == null || r.currentHP <= 0) return;
            r.currentHP--;
            GameLog.Line($"Opponent {r.player?.username ?? r.playerId.ToString()} beaten: {r.currentHP} HP left");
            if (r.currentHP == 0) OpponentDiedThisWave = true;
        }
    }

    public static class MultiplayerRoutes
    {
        public const string Host = "api.game-backend.invalid";
        public static string BaseUrl = "https://" + Host + "/v1";
        public static string SubmitRunUrl = BaseUrl + "/runs/submit";
        public static string HealthUrl = BaseUrl + "/health";
        public static string MissionSettingsUrl = BaseUrl + "/missions/settings";
    }

    public class Multiplayer
    {
        public static JsonSerializerSettings m_SerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            Formatting = Formatting.None,
        };
        public static int TokensIssued;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryGetAuthToken(out string token)
        {
            token = "standin-token-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            TokensIssued++;
            GameLog.Line("Auth token issued");
            return true;
        }
    }

    public class MultiplayerManager
    {
        public static MultiplayerSession Session;
        public static Il2CppSystem.Nullable<CardOwnership> m_QueuedQuickRestartKing;
        public static int RunsSubmitted, MissionSettingsSaved;

        public static string GetGameVersion() => Application.version;

        public static bool TryResolveKing(int kingId, ref KingSo king)
        {
            KingSo.CreateAll();
            if (kingId < 0 || kingId >= KingSo.All.Count) return false;
            king = KingSo.All[kingId];
            return true;
        }

        // Sends the finished run to the backend.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SubmitMultiplayerRun()
        {
            if (Wave.Options != null && Wave.Options.DisableMultiplayerSubmitRun) { GameLog.Line("Run submission is disabled in the options"); return; }
            if (!Multiplayer.TryGetAuthToken(out var token)) { GameLog.Line("Run not submitted: no auth token"); return; }
            var body = JsonConvert.SerializeObject(new { year = Wave.Data?.Wave ?? 0, king = Wave.Data?.King?.name, snapshot = GameSnapshot.CaptureSnapshot() }, Multiplayer.m_SerializerSettings);
            var req = Send(UnityWebRequest.Post(MultiplayerRoutes.SubmitRunUrl, body, "application/json"), token);
            RunsSubmitted++;
            GameLog.Line($"Run submitted (request sent): {req.url} -> {Outcome(req)}");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveMissionSettings()
        {
            if (!Multiplayer.TryGetAuthToken(out var token)) { GameLog.Line("Mission settings not saved: no auth token"); return; }
            var body = JsonConvert.SerializeObject(new { autoAttack = Wave.Options?.AutoAttack ?? false, speed = Core.GameplayUI_ChangeSpeedView.FastingForward.ToString() });
            var req = Send(new UnityWebRequest(MultiplayerRoutes.MissionSettingsUrl, "PUT", new DownloadHandlerBuffer(), new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body))), token);
            MissionSettingsSaved++;
            GameLog.Line($"Mission settings saved (request sent): {req.url} -> {Outcome(req)}");
        }

        private static UnityWebRequest Send(UnityWebRequest req, string token)
        {
            req.SetRequestHeader("Authorization", "Bearer " + token);
            req.SetRequestHeader("Content-Type", "application/json");
            req.SendWebRequest();
            return req;
        }

        internal static string Outcome(UnityWebRequest req) =>
            req.wasAborted ? "aborted" : req.result + (string.IsNullOrEmpty(req.error) ? "" : $" ({req.error})");
    }
}
