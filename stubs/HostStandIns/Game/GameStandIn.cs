// Stand-in for the game's assemblies: its start-up, its scenes (MainMenu, KingSelection, Gameplay)
// as GameObject trees with clickable buttons, the per-frame game object kept across scene loads,
// and GameStandIn, the calls the runner makes as the player's hands. Each call does what the game's
// own UI does (most press the same button a player would) and returns a line a person can read.
using System;
using System.Text;
using Core.Entities;
using Core.Kingdoms;
using Core.UI;
using Gameplay;
using GameplayInterface;
using I2.Loc;
using KingSelectionUI;
using MainMenuUI;
using MultiplayerSystems;
using StalemateSystem;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Core
{
    internal static class UiBuild
    {
        public static GameObject Node(string name, Transform parent, bool active = true)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            if (!active) go.SetActive(false);
            return go;
        }

        public static TextMeshProUGUI Label(string name, Transform parent, string text)
        {
            var t = Node(name, parent).AddComponent<TextMeshProUGUI>();
            t.text = text;
            return t;
        }

        // A button as the game builds them: Image + Button, a "Text" child with a localised label.
        public static Button Btn(string name, Transform parent, string label, UnityAction onClick, string term = null)
        {
            var go = Node(name, parent);
            var img = go.AddComponent<Image>();
            var b = go.AddComponent<Button>();
            b.targetGraphic = img;
            var text = Label("Text", go.transform, label);
            var loc = text.gameObject.AddComponent<Localize>();
            loc.mTerm = term;
            if (onClick != null) b.onClick.AddListener(onClick);
            return b;
        }

        public static T View<T>(string name, Transform parent, bool active = false) where T : Component
        {
            var go = Node(name, parent);
            var c = go.AddComponent<T>();
            if (!active) go.SetActive(false);
            return c;
        }
    }

    internal static class GameAssets
    {
        public static AudioClip Click, Play, RunWon, RunLost, WaveLost, WaveWon;
        public static void Create()
        {
            if (Click != null) return;
            // Each clip has 4410 samples on one channel at 44100 Hz, so it lasts 0.1 s. No sample
            // data is ever set, so every sound the stub plays is silence.
            AudioClip Clip(string n) => AudioClip.Create(n, 4410, 1, 44100, false);
            Click = Clip("sfx_button_click"); Play = Clip("sfx_play"); RunWon = Clip("sfx_run_won");
            RunLost = Clip("sfx_run_lost"); WaveLost = Clip("sfx_wave_lost"); WaveWon = Clip("sfx_wave_won");
            KingSo.CreateAll();
            Difficulty.DifficultySO.Create();
            Wave.Options ??= new RunOptions();
            Wave.WaveLoseSFX = WaveLost;
        }
    }

    // The game's object kept across scene loads: its per-frame work is the Steam callback pump.
    public class GameRoot : MonoBehaviour
    {
        public static GameRoot Instance;
        private void Awake() { Instance = this; }
        private void Update() => Steamworks.CallbackDispatcher.RunFrame(false);
    }

    internal static class GameScenes
    {
        public static void Build(string scene)
        {
            switch (scene)
            {
                case "MainMenu": BuildMainMenu(); break;
                case "KingSelection": BuildKingSelection(); break;
                case "Gameplay": BuildGameplay(); break;
            }
            GameLog.Line($"Scene {scene} loaded");
        }

        private static void BuildMainMenu()
        {
            var canvas = UiBuild.Node("MainMenuCanvas", null, false);
            var menuGo = UiBuild.Node("MainMenu", canvas.transform);
            var menu = menuGo.AddComponent<MainMenuUI_Main>();
            menu.m_ButtonClickSFX = GameAssets.Click;
            menu.m_PlayButtonSFX = GameAssets.Play;
            menu.Controller = menuGo.AddComponent<UIController>();
            UiBuild.Label("Title", menuGo.transform, "Main Menu");
            var panel = menu._mainMenuPanel = UiBuild.View<MainMenuUI_MainPanel>("MainMenuPanel", menuGo.transform, true);
            panel.startBtn = UiBuild.Btn("StartBtn", panel.transform, "Start", null, "Menu/Start");
            panel.optionsBtn = UiBuild.Btn("OptionsBtn", panel.transform, "Options", null, "Menu/Options");
            panel.startBtn.navigation = new Navigation { mode = Navigation.Mode.Explicit, m_SelectOnDown = panel.optionsBtn };
            panel.optionsBtn.navigation = new Navigation { mode = Navigation.Mode.Explicit, m_SelectOnUp = panel.startBtn };
            var options = UiBuild.View<MainMenuUI_Options>("OptionsScreen", menuGo.transform);
            options._background = options.gameObject.AddComponent<Image>();
            options._background.color = new Color(0.08f, 0.06f, 0.1f, 0.9f);
            UiBuild.Label("Title", options.transform, "Options");
            UiBuild.Btn("OptionsBackBtn", options.transform, "Back", menu.OnOptionsBackBtn, "Menu/Back");
            menu.Controller.m_SubControllers.Add(options);
            menu.Initialize();
            canvas.SetActive(true);
        }

        private static void BuildKingSelection()
        {
            var root = UiBuild.Node("KingSelectionCanvas", null);
            var ks = UiBuild.View<KingSelection>("KingSelection", root.transform, true);
            UiBuild.Label("Title", ks.transform, "Choose your king");
            var list = UiBuild.Node("KingsPanel", ks.transform);
            foreach (var king in KingSo.All)
            {
                var k = king;
                UiBuild.Btn(k.name, list.transform, k.DisplayName, () => { Audio.Play(Audio.UI(GameAssets.Click)); ks.PickKing(k); });
            }
            UiBuild.Btn("KingSelectionBackBtn", ks.transform, "Back", ks.Back);
        }

        private static void BuildGameplay()
        {
            // The world: wave brain, both kingdoms and their bases.
            var world = new GameObject("GameplayWorld");
            world.hideFlags = HideFlags.HideInHierarchy; // kept out of the runner's UI listing
            var wave = world.AddComponent<Wave>();
            wave.m_WaveVictorySFX = GameAssets.WaveWon;
            new GameObject("PvEEnemies").transform.SetParent(world.transform, false);
            Wave.Allies = new(); Wave.Enemies = new(); Wave.Entities = new(); Wave.DespawnQueue = new(); Wave.ValidTroops = new();
            Wave.CurrentBattleDuration = 0f;
            Wave.Despawning = false;
            Wave.CurrentMultiplayerEnemySnapshot = null;

            var kingdom = new GameObject("Kingdom");
            kingdom.transform.SetParent(world.transform, false);
            kingdom.AddComponent<KingdomAreaManager>();
            KingdomAreaManager.castleArea = BuildKingdom(kingdom.transform, "", false, out var localAreas, out var playerBase);
            KingdomAreaManager.areas = localAreas;
            BaseWaveBrain.PlayerBase = playerBase;

            var map = new GameObject("MultiplayerMap");
            map.transform.SetParent(world.transform, false);
            map.transform.localPosition = new Vector3(0f, 8f, 0f);
            KingdomAreaManager.multiplayerEnemyCastleArea = BuildKingdom(map.transform, "Enemy", true, out var enemyAreas, out var enemyBase);
            KingdomAreaManager.multiplayerEnemyAreas = enemyAreas;
            Wave.MultiplayerEnemyBase = enemyBase;
            Wave.MultiplayerMap = map;
            Wave.MultiplayerEnemyWallsRepresentation = new GameObject("EnemyWalls").AddComponent<WallsRepresentation>();
            Wave.MultiplayerEnemyLifeVisual = new GameObject("EnemyLife").AddComponent<EnemyLifeVisual>();
            Wave.MultiplayerEnemyWarlordManager = new GameObject("EnemyWarlord").AddComponent<WarlordManager>();
            Wave.MultiplayerEnemyWallsRepresentation.transform.SetParent(map.transform, false);
            Wave.MultiplayerEnemyLifeVisual.transform.SetParent(map.transform, false);
            Wave.MultiplayerEnemyWarlordManager.transform.SetParent(map.transform, false);
            map.SetActive(Wave.Data != null && Wave.Data.IsMultiplayer);

            var managers = new GameObject("GameplayManager");
            managers.hideFlags = HideFlags.HideInHierarchy;
            managers.AddComponent<GameplayManager>();
            managers.AddComponent<GameplayMultiplayerManager>();
            managers.AddComponent<StalemateManager>();

            // The UI.
            var canvas = UiBuild.Node("GameplayCanvas", null);
            canvas.AddComponent<GameplayUI>();
            var hud = UiBuild.Node("HUD", canvas.transform);
            var life = hud.AddComponent<PlayerLife>();
            life.m_LifeText = UiBuild.Label("LifeText", hud.transform, "Lives");
            var pause = UiBuild.View<GameplayUI_PauseMenu>("PauseMenu", canvas.transform);
            UiBuild.Btn("PauseBtn", hud.transform, "Pause", pause.Open);

            var speed = UiBuild.View<GameplayUI_ChangeSpeedView>("SpeedView", hud.transform);
            SpeedControl Ctl(string n, GameplayUI_ChangeSpeedView.Speed s)
            {
                var b = UiBuild.Btn(n, speed.transform, s.ToString().TrimStart('_'), () => speed.OnSpeedClicked(s));
                var c = b.gameObject.AddComponent<SpeedControl>();
                c.m_Speed = s;
                c.m_Background = b.GetComponent<Image>();
                return c;
            }
            speed.m_PauseGameControl = Ctl("Speed0xBtn", GameplayUI_ChangeSpeedView.Speed._0x);
            speed.m_NormalControl = Ctl("Speed1xBtn", GameplayUI_ChangeSpeedView.Speed._1x);
            speed.m_FastControl = Ctl("Speed2xBtn", GameplayUI_ChangeSpeedView.Speed._2x);
            speed.m_SuperFastControl = Ctl("Speed3xBtn", GameplayUI_ChangeSpeedView.Speed._3x);
            GameplayUI.ChangeSpeedView = speed;

            GameplayUI.HandCards = UiBuild.View<GameplayUI_Hand>("HandCards", canvas.transform, true);
            var placing = UiBuild.View<GameplayUI_PlacingView>("PlacingView", canvas.transform);
            placing.m_StartBattleButton = UiBuild.Btn("StartBattleBtn", placing.transform, "Start Battle", placing.StartBattle);
            placing.m_EnemyMapButton = UiBuild.Btn("EnemyMapBtn", placing.transform, "Enemy Map", () => GameplayMultiplayerManager.Instance?.ToggleEnemyMapPreview());
            GameplayUI.PlacingView = placing;

            var shop = UiBuild.View<GameplayUI_ShopView>("ShopView", canvas.transform);
            shop.m_Title = UiBuild.Label("ShopTitle", shop.transform, "Shop");
            shop.m_CardHolder = UiBuild.Node("CardHolder", shop.transform).transform;
            shop.m_RerollButton = UiBuild.Btn("RerollBtn", shop.transform, "Reroll", shop.Reroll);
            shop.m_CloseButton = UiBuild.Btn("CloseShopBtn", shop.transform, "Continue", shop.Hide);
            GameplayUI.ShopView = shop;

            var end = UiBuild.View<GameplayUI_EndUI>("EndUI", canvas.transform);
            end.winSFX = GameAssets.RunWon;
            end.loseSFX = GameAssets.RunLost;
            end.m_Title = UiBuild.Label("EndTitle", end.transform, "");
            end.confettiParticles = UiBuild.Node("Confetti", end.transform).AddComponent<ParticleSystem>();
            UiBuild.Btn("EndMainMenuBtn", end.transform, "Main Menu", () => GameFlow.QuitRunToMenu("Run over"));
            GameplayUI.EndUI = end;

            GameplayUI.Stalemate = UiBuild.View<GameplayUI_Stalemate>("StalemateUI", canvas.transform);
            UiBuild.Label("Text", GameplayUI.Stalemate.transform, "Stalemate!");
            GameplayUI.MultiplayerScreen = UiBuild.View<GameplayUI_MultiplayerScreen>("MultiplayerScreen", canvas.transform);
            GameplayUI.MultiplayerScreen.m_Faces = UiBuild.Label("Faces", GameplayUI.MultiplayerScreen.transform, "");
            GameplayUI.Leaderboard = UiBuild.View<GameplayUI_MultiplayerLeaderboard>("MultiplayerLeaderboard", canvas.transform);
            GameplayUI.EnemyDeathScreen = UiBuild.View<GameplayUI_MultiplayerEnemyDeathScreen>("EnemyDeathScreen", canvas.transform);
            GameplayUI.GauntletWonScreen = UiBuild.View<GameplayUI_GauntletWonScreen>("GauntletWonScreen", canvas.transform);
            GameplayUI.DiplomatView = UiBuild.View<GameplayUI_DiplomatView>("DiplomatView", canvas.transform);

            // The pause menu and its dialogs.
            GameplayUI.PauseMenu = pause;
            var quit = UiBuild.View<GameplayUI_PauseMenu_Quit>("QuitMenu", pause.transform);
            var quitSure = UiBuild.View<GameplayUI_PauseMenu_Quit_AreYouSure>("QuitAreYouSure", pause.transform);
            var restartSure = UiBuild.View<GameplayUI_PauseMenu_QuickRestart_AreYouSure>("QuickRestartAreYouSure", pause.transform);
            UiBuild.Btn("ResumeBtn", pause.transform, "Resume", pause.Resume);
            UiBuild.Btn("QuitBtn", pause.transform, "Quit", () => pause.OpenDialog(quit));
            UiBuild.Btn("ReallyQuitBtn", pause.transform, "Quit Run", pause.OnReallyQuitBtn);
            UiBuild.Btn("QuickRestartBtn", pause.transform, "Quick Restart", () => pause.OpenDialog(restartSure));
            UiBuild.Btn("SaveAndQuitBtn", quit.transform, "Save & Quit", quit.SaveAndQuitBtn_Click);
            UiBuild.Btn("QuitWithoutSavingBtn", quit.transform, "Quit without saving", () => pause.OpenDialog(quitSure));
            UiBuild.Btn("QuitYesBtn", quitSure.transform, "Yes", quitSure.YesBtn_Click);
            UiBuild.Btn("QuitNoBtn", quitSure.transform, "No", () => quitSure.gameObject.SetActive(false));
            UiBuild.Btn("RestartYesBtn", restartSure.transform, "Yes", restartSure.YesBtn_Click);
            UiBuild.Btn("RestartNoBtn", restartSure.transform, "No", () => restartSure.gameObject.SetActive(false));
        }

        // A kingdom: a castle area holding the castle, eight card areas and the base that attacks.
        private static KingdomArea BuildKingdom(Transform parent, string prefix, bool enemy, out Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<KingdomArea> areas, out PlayerBase playerBase)
        {
            KingdomArea Area(string n, Vector3 pos)
            {
                var go = new GameObject(n);
                go.transform.SetParent(parent, false);
                go.transform.localPosition = pos;
                var a = go.AddComponent<KingdomArea>();
                a.IsMultiplayerEnemy = enemy;
                return a;
            }
            var castleArea = Area(prefix + "CastleArea", Vector3.zero);
            var castle = Entity.Spawn<Castle>(prefix + "Castle", castleArea.transform, Vector3.zero, enemy, enemy);
            castle.Area = castleArea;
            castleArea.InPlot.Add(castle);
            castleArea.HasPlaced = true;
            castleArea.PlacedCardName = "Castle";
            areas = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<KingdomArea>(8);
            // Eight areas are laid out on a fixed grid of two rows of four. The x values are
            // -2.25, -0.75, 0.75 and 2.25, from (i % 4) * 1.5 - 2.25. Areas 0 to 3 sit at y -1.5
            // and areas 4 to 7 at y 1.5.
            for (int i = 0; i < 8; i++) areas[i] = Area($"{prefix}Area_{i}", new Vector3((i % 4) * 1.5f - 2.25f, i < 4 ? -1.5f : 1.5f, 0f));
            playerBase = new GameObject(prefix + "PlayerBase").AddComponent<PlayerBase>();
            playerBase.transform.SetParent(parent, false);
            playerBase._multiplayerEnemyBase = enemy;
            playerBase.ResetAttacker(castleArea);
            return castleArea;
        }
    }

    // What the runner calls: the game's start-up and the player's actions.
    public static class GameStandIn
    {
        public static bool Booted { get; private set; }
        public static string SceneName => SceneManager.GetActiveScene().name;

        // The game's start-up: Steam, the persistent game object, then the main menu.
        public static string Boot()
        {
            if (Booted) return "already booted";
            Booted = true;
            bool steam = Steamworks.SteamAPI.Init();
            GameAssets.Create();
            PlayerLoopStandIn.SceneLoader += GameScenes.Build;
            var root = new GameObject("GameRoot");
            root.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(root);
            root.AddComponent<GameRoot>();
            Audio.Source = root.AddComponent<AudioSource>();
            Steamworks.CallbackDispatcher.RegisterGameCallbacks();
            PlayerLoopStandIn.LoadSceneNow("MainMenu");
            return $"game booted (steam {(steam ? "ok" : "unavailable")}), main menu shown";
        }

        // Presses the first active, interactable button under an active object with that name.
        public static bool Click(string name) => StandInDebug.Click(name);

        public static bool PickKing(string name)
        {
            var king = KingSo.Find(name);
            if (SceneName != "KingSelection" || king == null) return false;
            return Click(king.name);
        }

        public static string Place(string card, int troops)
        {
            if (Wave.Instance == null || Wave.Data == null) return "not in a run";
            if (Wave.Data.CombatOn || GameplayUI.PlacingView == null || !GameplayUI.PlacingView.gameObject.activeInHierarchy)
                return "cards can only be placed in the placing view";
            var area = KingdomAreaManager.NextFreeArea(KingdomAreaManager.areas);
            if (area == null) return "no free area";
            CardUI.IsDragging = false;
            area.Place(card, troops);
            KingdomAreaManager.UsedAtLeastOneCardThisWave = true;
            Wave._pendingPlacedCardResolution = true;
            GameLog.Line($"Placed {card} ({troops} troops) on {area.name}");
            Wave.BeginNextWaveFromPlacedCard();
            return $"placed {card} on {area.name}; " + BattleState();
        }

        public static string StartBattle()
        {
            if (Wave.Data == null) return "not in a run";
            if (!Click("StartBattleBtn")) return "no Start Battle button to press";
            return "Start Battle pressed; " + BattleState();
        }

        private static string BattleState() => Wave.Data.CombatOn ? $"year {Wave.Data.Wave} battle running" : "battle not started (held)";

        public static string EndWave(bool win, float seconds)
        {
            if (Wave.Instance == null || Wave.Data == null || !Wave.Data.CombatOn) return "no battle running";
            var props = Wave.CurrentWaveProperties ??= new WaveProperties();
            props.Status = win ? WaveStatus.Victory : WaveStatus.Defeat;
            props.BattleDuration = Math.Max(0.01f, seconds);
            int year = Wave.Data.Wave;
            // A won battle is one where no enemy is left standing.
            if (win) foreach (var e in Wave.Enemies.ToArray()) if (e != null) e.gameObject.SetActive(false);
            Wave.EndWave();
            return $"year {year} ended: {props.Status} in {props.BattleDuration:0.0} s; lives {PlayerLife.Instance?.HealthPoints ?? 0}; shop {(GameplayUI_ShopView.OnScreen ? "open" : "closed")}";
        }

        public static string OpenShop()
        {
            var shop = GameplayUI.ShopView;
            if (shop == null) return "not in gameplay";
            shop.CreateStoreCards();
            shop.Show();
            return DescribeShop();
        }

        public static string Reroll()
        {
            if (!GameplayUI_ShopView.OnScreen) return "the shop is not open";
            return Click("RerollBtn") ? "reroll pressed; " + DescribeShop() : "reroll unavailable; " + DescribeShop();
        }

        public static string HideShop() => Click("CloseShopBtn") ? "shop closed" : "the shop is not open";

        private static string DescribeShop()
        {
            var shop = GameplayUI.ShopView;
            var sb = new StringBuilder($"shop \"{shop.m_Title?.text}\": ");
            for (int i = 0; i < shop.m_Cards.Count; i++) sb.Append(i > 0 ? ", " : "").Append(shop.m_Cards[i]?.Card?.name);
            bool reroll = shop.m_RerollButton != null && shop.m_RerollButton.gameObject.activeInHierarchy && shop.m_RerollButton.interactable;
            return sb.Append(reroll ? " (reroll available)" : " (no reroll)").ToString();
        }

        public static string Pause(string what)
        {
            if (GameplayUI.PauseMenu == null) return "not in gameplay";
            string[] clicks = what switch
            {
                "quit" => new[] { "PauseBtn", "QuitBtn", "QuitWithoutSavingBtn", "QuitYesBtn" },
                "save" => new[] { "PauseBtn", "QuitBtn", "SaveAndQuitBtn" },
                "really" => new[] { "PauseBtn", "ReallyQuitBtn" },
                "restart" => new[] { "PauseBtn", "QuickRestartBtn", "RestartYesBtn" },
                _ => null,
            };
            if (clicks == null) return "pause what? quit|save|really|restart";
            foreach (var c in clicks)
                if (!Click(c)) return $"could not press {c}";
            return $"pause {what}: pressed {string.Join(" > ", clicks)}";
        }

        public static string WebRequest(string url)
        {
            var req = UnityWebRequest.Get(url);
            req.SendWebRequest();
            return $"web request {url}: {MultiplayerManager.Outcome(req)}{(req.url != url ? $" (sent to {req.url})" : "")}";
        }

        public static string RequestToken() =>
            Multiplayer.TryGetAuthToken(out var token) ? $"auth token issued: {token}" : $"no auth token (refused){(token != null ? ", token " + token : "")}";

        public static string SubmitRun()
        {
            int before = MultiplayerManager.RunsSubmitted;
            MultiplayerManager.SubmitMultiplayerRun();
            return MultiplayerManager.RunsSubmitted > before ? "run submitted" : "run not submitted";
        }

        public static string SaveMission()
        {
            int before = MultiplayerManager.MissionSettingsSaved;
            MultiplayerManager.SaveMissionSettings();
            return MultiplayerManager.MissionSettingsSaved > before ? "mission settings saved" : "mission settings not saved";
        }

        public static string Achievement(string id)
        {
            Steamworks.Steam.UnlockedAchievements.Remove(id);
            Steamworks.Steam.UnlockAchievement(id);
            return Steamworks.Steam.UnlockedAchievements.Contains(id) ? $"achievement {id} unlocked" : $"achievement {id} not unlocked";
        }

        // One line about where the game is: scene, year, lives, battle, open views.
        public static string Status()
        {
            var d = Wave.Data;
            string run = d == null ? "no run" : $"king {d.King?.name}, year {d.Wave}, lives {PlayerLife.Instance?.HealthPoints ?? d.PlayerLives}/{d.PlayerMaxLives}, multiplayer={d.IsMultiplayer}, combat={(d.CombatOn ? $"on {Wave.CurrentBattleDuration:0.0}s" : "off")}";
            return $"scene {SceneName}; {run}; enemies {Wave.EnemiesAlive}, allies {Wave.AlliesAlive}; shop {(GameplayUI_ShopView.OnScreen ? "open" : "closed")}; timeScale {Time.timeScale:0.##}";
        }
    }
}
