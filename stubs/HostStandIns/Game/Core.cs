// Stand-in for the game's assemblies (namespace Core): the wave brain with the run's data and
// options, player life, the speed view, the pause menu and its dialogs, cards, audio, scenes and
// the start of a new run, so the mod's code runs without the game. No combat is simulated: the
// player ends each battle with an outcome and a duration.
using System;
using System.Runtime.CompilerServices;
using Core.Entities;
using Core.Kingdoms;
using Gameplay;
using GameplayInterface;
using MultiplayerSystems;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using EntityList = Il2CppSystem.Collections.Generic.List<Core.Entities.Entity>;

namespace Core
{
    internal static class GameLog
    {
        public static void Line(string text) { Console.Out.WriteLine("[Game] " + text); Console.Out.Flush(); }
    }

    // The run's state (kept across scene loads until the next run starts).
    public class WaveData : Il2CppSystem.Object
    {
        public int Seed;
        public int Wave;
        public KingSo King;
        public bool IsMultiplayer, CombatOn, EntitiesCanAct, StalemateActive, SpawningEnemies;
        public bool InvalidateMultiplayerRun, DisableWin33;
        public int AreasSpawningAllies;
        public int PlayerMaxLives = 3;
        public int PlayerLives = 3;
    }

    // The game's settings (one object for the whole session).
    public class RunOptions : Il2CppSystem.Object
    {
        public bool DisableMultiplayerSubmitRun;
        public bool AutoAttack;
        public float StalemateStart = 60f;
        public float StalemateStartMultiplayer = 90f;
    }

    public class WaveProperties : Il2CppSystem.Object
    {
        public WaveStatus Status;
        public float BattleDuration;
    }

    // A live view of one side's troops of one role; `count` counts the alive ones.
    public class TroopGroup : Il2CppSystem.Object
    {
        private readonly bool m_Enemy;
        private readonly TroopRole m_Role;
        public TroopGroup(bool enemy, TroopRole role) { m_Enemy = enemy; m_Role = role; }
        public int count
        {
            get
            {
                var list = m_Enemy ? Wave.Enemies : Wave.Allies;
                int n = 0;
                for (int i = 0; list != null && i < list.Count; i++)
                    if (list[i] is Troop t && t.IsAlive && t.Role == m_Role) n++;
                return n;
            }
        }
    }

    public class BaseWaveBrain : MonoBehaviour
    {
        public static PlayerBase PlayerBase;
    }

    public class Wave : BaseWaveBrain
    {
        public static Wave Instance;
        public static WaveData Data;
        public static RunOptions Options;
        public static WaveProperties CurrentWaveProperties;
        public static float CurrentBattleDuration;
        public static PlayerBase MultiplayerEnemyBase;
        public static GameObject MultiplayerMap;
        public static EnemyLifeVisual MultiplayerEnemyLifeVisual;
        public static WallsRepresentation MultiplayerEnemyWallsRepresentation;
        public static WarlordManager MultiplayerEnemyWarlordManager;
        public static GameSnapshot CurrentMultiplayerEnemySnapshot;
        public static EntityList Allies = new(), Enemies = new(), Entities = new(), DespawnQueue = new();
        public static Il2CppSystem.Collections.Generic.List<Troop> ValidTroops = new();
        public static TroopGroup PlayerMeleeTroops = new(false, TroopRole.Melee), PlayerRangedTroops = new(false, TroopRole.Ranged),
            PlayerNotPriorityTroops = new(false, TroopRole.NotPriority), EnemyMeleeTroops = new(true, TroopRole.Melee),
            EnemyRangedTroops = new(true, TroopRole.Ranged), EnemyNotPriorityTroops = new(true, TroopRole.NotPriority);
        public static bool Despawning;
        public static int _goToNextWaveBlocks;
        public static bool _pendingPlacedCardResolution, _skipWave, _oneEnteredOnCastleArea, m_Chaos66BossDefeatedThisWave;
        public static AudioClip WaveLoseSFX;
        public AudioClip m_WaveVictorySFX;

        public static bool AllowGoToNextWave => _goToNextWaveBlocks == 0 && !_pendingPlacedCardResolution;
        public static int AlliesAlive => CountAlive(Allies, false);
        public static int EnemiesAlive => CountAlive(Enemies, false);
        public static int AlliesReady => CountAlive(Allies, true);
        public static int EnemiesReady => CountAlive(Enemies, true);
        public static int TotalAllies => Allies?.Count ?? 0;
        public static int TotalEnemies => Enemies?.Count ?? 0;

        internal static int CountAlive(EntityList list, bool readyOnly)
        {
            int n = 0;
            for (int i = 0; list != null && i < list.Count; i++)
                if (list[i] != null && list[i].IsAlive && (!readyOnly || list[i].IsReady)) n++;
            return n;
        }

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            if (Instance != this) return;
            Instance = null;
            PlayerBase = null;
            MultiplayerEnemyBase = null;
            MultiplayerMap = null;
            MultiplayerEnemyLifeVisual = null;
            MultiplayerEnemyWallsRepresentation = null;
            MultiplayerEnemyWarlordManager = null;
            CurrentMultiplayerEnemySnapshot = null;
            Allies.Clear(); Enemies.Clear(); Entities.Clear(); DespawnQueue.Clear(); ValidTroops.Clear();
            Despawning = false;
            CurrentBattleDuration = 0f;
            if (Data != null) { Data.CombatOn = false; Data.EntitiesCanAct = false; }
        }

        private void Update()
        {
            if (Despawning) ProcessDespawn();
            if (Data == null || !Data.CombatOn) return;
            CurrentBattleDuration += Time.deltaTime;
            PlayerBase?.CombatTick();
            MultiplayerEnemyBase?.CombatTick();
        }

        // Spawns the coming year's enemies: a PvE wave, or in multiplayer the opponent run's board.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnWave()
        {
            if (Instance == null || Data == null) return;
            int year = Data.Wave + 1;
            if (!Data.IsMultiplayer)
            {
                int n = 2 + year;
                Transform parent = Instance.transform.Find("PvEEnemies") ?? Instance.transform;
                for (int i = 0; i < n; i++)
                {
                    var t = Entity.Spawn<Troop>($"Raider_{year}_{i}", parent, new Vector3(-3f + i * 0.8f, 6f, 0f), true, false);
                    t.Role = i % 3 == 2 ? TroopRole.Ranged : TroopRole.Melee;
                    Enemies.Add(t);
                }
                GameLog.Line($"Spawned {n} PvE enemies for year {year}");
                return;
            }

            GameSnapshot snap = CurrentMultiplayerEnemySnapshot;
            var run = MultiplayerManager.Session?.CurrentOpponent;
            if (snap == null && run?.snapshot != null)
                snap = run.snapshot.FinalSnapshot ?? (run.snapshot.Count > 0 ? run.snapshot[run.snapshot.Count - 1] : null);
            if (snap == null) { GameLog.Line($"No opponent snapshot for year {year}; no enemies spawned"); return; }
            CurrentMultiplayerEnemySnapshot = snap;

            var areas = KingdomAreaManager.multiplayerEnemyAreas;
            int plots = 0, troops = 0;
            Data.SpawningEnemies = true;
            for (int i = 0; snap.Areas != null && i < snap.Areas.Count && areas != null; i++)
            {
                var a = snap.Areas[i];
                if (a == null || string.IsNullOrEmpty(a.PlacedCardName)) continue;
                var area = KingdomAreaManager.NextFreeArea(areas);
                if (area == null) break;
                area.Place(a.PlacedCardName, a.TroopQuantity);
                plots++;
                troops += Math.Max(0, a.TroopQuantity);
            }
            Data.SpawningEnemies = false;
            MultiplayerEnemyBase?.ResetAttacker(KingdomAreaManager.multiplayerEnemyCastleArea);
            MultiplayerEnemyLifeVisual?.Set(run?.currentHP ?? 0);
            GameLog.Line($"Spawned opponent board for year {year} (king {snap.Kings?.PlayerKing ?? "?"}): {plots} plots, {troops} troops");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartWave()
        {
            if (Instance == null || Data == null) return;
            CurrentWaveProperties = new WaveProperties { Status = WaveStatus.InProgress };
            CurrentBattleDuration = 0f;
            Data.StalemateActive = false;
            GameLog.Line($"Year {Data.Wave} started ({(Data.IsMultiplayer ? "multiplayer" : "PvE")}, enemies {EnemiesAlive}, allies {AlliesAlive})");
            Instance.StartCombat(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartCombat(bool instant)
        {
            if (Data == null) return;
            Data.CombatOn = true;
            Data.EntitiesCanAct = true;
            GameplayManager.SetAutoAttack(Options != null && Options.AutoAttack);
            // The speed controls come up with the player's speed before the bases go to combat.
            GameplayUI.ChangeSpeedView?.Show();
            PlayerBase?.CombatOn_Change(true);
            if (Data.IsMultiplayer && MultiplayerEnemyBase != null) MultiplayerEnemyBase.CombatOn_Change(true);
            GameLog.Line($"Combat started (instant={instant})");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EndWave()
        {
            if (Instance == null || Data == null) return;
            var props = CurrentWaveProperties ??= new WaveProperties();
            if (props.Status != WaveStatus.Victory && props.Status != WaveStatus.Defeat)
                props.Status = EnemiesAlive <= 0 ? WaveStatus.Victory : WaveStatus.Defeat;
            if (props.BattleDuration <= 0f) props.BattleDuration = CurrentBattleDuration;
            Data.CombatOn = false;
            Data.EntitiesCanAct = false;
            Data.StalemateActive = false;
            PlayerBase?.CombatOn_Change(false);
            if (MultiplayerEnemyBase != null && MultiplayerEnemyBase.CombatOn) MultiplayerEnemyBase.CombatOn_Change(false);
            GameplayUI.ChangeSpeedView?.Hide();
            GameplayUI.Stalemate?.Hide();
            GameLog.Line($"Year {Data.Wave} ended: {props.Status} after {props.BattleDuration:0.0} s");

            bool runOver = false;
            if (props.Status == WaveStatus.Defeat && !Data.IsMultiplayer && PlayerLife.Instance != null)
            {
                PlayerLife.Instance.SetLife(PlayerLife.Instance.HealthPoints - 1, true, false);
                runOver = PlayerLife.Instance.HealthPoints <= 0;
            }
            if (props.Status == WaveStatus.Victory && Data.IsMultiplayer && MultiplayerManager.Session != null)
                MultiplayerManager.Session.OnOpponentBeaten();
            Instance.DespawnWaveEnemies();
            if (props.Status == WaveStatus.Victory && Data.Wave >= 33 && !Data.DisableWin33)
            {
                GameLog.Line("Year 33 won: the run is won");
                GameplayUI.EndUI?.Show(true);
                return;
            }
            if (!runOver) GameplayUI.CallEndWaveUIs();
        }

        // A card was placed in the placing view: the next year starts the same way Start Battle does.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BeginNextWaveFromPlacedCard()
        {
            _pendingPlacedCardResolution = false;
            GameplayUI.PlacingView?.Next();
        }

        public void DespawnWaveEnemies()
        {
            var all = Enemies.ToArray();
            foreach (var e in all) Despawn(e);
            if (all.Length > 0) GameLog.Line($"Despawning {all.Length} enemies");
        }

        public static void Despawn(Entity e)
        {
            if (e == null) return;
            Allies.Remove(e); Enemies.Remove(e); Entities.Remove(e);
            if (e is Troop t) ValidTroops.Remove(t);
            e.Area?.InPlot?.Remove(e);
            e.Area?.Skeletons?.Remove(e);
            if (!DespawnQueue.Contains(e)) DespawnQueue.Add(e);
            Despawning = true;
        }

        public static void ProcessDespawn()
        {
            foreach (var e in DespawnQueue.ToArray())
                if (e != null) UnityEngine.Object.DestroyImmediate(e.gameObject);
            DespawnQueue.Clear();
            Despawning = false;
        }
    }

    public class PlayerLife : MonoBehaviour
    {
        public static PlayerLife Instance;
        public int HealthPoints;
        public int MaxHealthPoints;
        public TextMeshProUGUI m_LifeText;

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLife(int value, bool updateUI, bool silent)
        {
            int old = HealthPoints;
            HealthPoints = Math.Max(0, value);
            if (Wave.Data != null) { Wave.Data.PlayerLives = HealthPoints; MaxHealthPoints = Wave.Data.PlayerMaxLives; }
            if (updateUI && m_LifeText != null) m_LifeText.text = $"Lives {HealthPoints}/{MaxHealthPoints}";
            GameLog.Line($"Player life {old} -> {HealthPoints}{(silent ? " (silent)" : "")}");
            if (HealthPoints <= 0 && !silent)
            {
                GameLog.Line("Game over: no lives left");
                if (MultiplayerManager.Session != null) GameplayUI.MultiplayerScreen?.ShowResults();
                GameplayUI.EndUI?.Show(false);
            }
        }
    }

    public class SpeedControl : MonoBehaviour
    {
        public GameplayUI_ChangeSpeedView.Speed m_Speed;
        public bool Selected;
        public Image m_Background;
        public void SetSelected(bool selected)
        {
            Selected = selected;
            if (m_Background != null) m_Background.color = selected ? new Color(1f, 0.85f, 0.3f, 1f) : Color.white;
        }
    }

    public class GameplayUI_ChangeSpeedView : MonoBehaviour
    {
        public enum Speed { _0x, _1x, _2x, _3x }
        public static Speed FastingForward = Speed._1x;
        public static Speed SavedPreference = Speed._1x;
        public Speed m_PreferredFastingForward = Speed._1x;
        public SpeedControl m_PauseGameControl, m_NormalControl, m_FastControl, m_SuperFastControl;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show()
        {
            gameObject.SetActive(true);
            EnableFastingForward(m_PreferredFastingForward);
        }

        public void Hide() => gameObject.SetActive(false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyInitialState()
        {
            m_PreferredFastingForward = SavedPreference;
            EnableFastingForward(m_PreferredFastingForward);
        }

        public void EnableFastingForward(Speed speed)
        {
            FastingForward = speed;
            Time.timeScale = (int)speed;
            m_PauseGameControl?.SetSelected(speed == Speed._0x);
            m_NormalControl?.SetSelected(speed == Speed._1x);
            m_FastControl?.SetSelected(speed == Speed._2x);
            m_SuperFastControl?.SetSelected(speed == Speed._3x);
        }

        public void SetPreferred(Speed speed)
        {
            m_PreferredFastingForward = speed;
            if (speed != Speed._0x) SavedPreference = speed;
        }

        // A speed button: the player's choice becomes the preference (pause excepted).
        public void OnSpeedClicked(Speed speed)
        {
            SetPreferred(speed);
            EnableFastingForward(speed);
            GameLog.Line($"Speed set to {speed}");
        }
    }

    // The pause menu and its dialogs. Every quit path ends the run and returns to the main menu.
    public class GameplayUI_PauseMenu : MonoBehaviour
    {
        public static bool PauseMenuOnScreen;
        private float m_SavedTimeScale = 1f;

        public void Open()
        {
            if (PauseMenuOnScreen) return;
            PauseMenuOnScreen = true;
            m_SavedTimeScale = Time.timeScale;
            Time.timeScale = 0f;
            gameObject.SetActive(true);
            GameLog.Line("Pause menu opened");
        }

        public void Resume()
        {
            PauseMenuOnScreen = false;
            Time.timeScale = m_SavedTimeScale;
            gameObject.SetActive(false);
        }

        public void OpenDialog(MonoBehaviour dialog) => dialog.gameObject.SetActive(true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnReallyQuitBtn() => GameFlow.QuitRunToMenu("Quit from the pause menu");
    }

    public class GameplayUI_PauseMenu_Quit : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveAndQuitBtn_Click()
        {
            GameLog.Line($"Run saved (year {Wave.Data?.Wave ?? 0})");
            GameFlow.QuitRunToMenu("Save and quit");
        }
    }

    public class GameplayUI_PauseMenu_Quit_AreYouSure : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void YesBtn_Click() => GameFlow.QuitRunToMenu("Quit run confirmed");
    }

    public class GameplayUI_PauseMenu_QuickRestart_AreYouSure : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void YesBtn_Click()
        {
            var king = Wave.Data?.King;
            GameLog.Line($"Quick restart with {king?.name ?? "no king"}");
            GameplayUI_PauseMenu.PauseMenuOnScreen = false;
            Time.timeScale = 1f;
            if (king != null) NewRunSettings.StartNewGame(king);
            else Scene.Begin("KingSelection").Load();
        }
    }

    internal static class GameFlow
    {
        public static void QuitRunToMenu(string why)
        {
            GameLog.Line(why + " -> main menu");
            GameplayUI_PauseMenu.PauseMenuOnScreen = false;
            Time.timeScale = 1f;
            Scene.Begin("MainMenu").Load();
        }
    }

    public class Card : MonoBehaviour
    {
        public static Card Selected;
        public Cards.CardData Data;
    }

    public static class CardUI { public static bool IsDragging; }

    public enum CardOwnership { Neutral = 0, Ash = 1, Brine = 2, Cinder = 3, Dusk = 4, Ember = 5 }

    public static class Game { public static Il2CppSystem.Nullable<float> OverrideSpeed; }

    public static class TrapperTrapsManager
    {
        public static readonly Il2CppSystem.Collections.Generic.List<GameObject> MultiplayerEnemyTraps = new();
        public static void ReleaseMultiplayerEnemyTraps()
        {
            foreach (var t in MultiplayerEnemyTraps.ToArray()) if (t != null) UnityEngine.Object.Destroy(t);
            MultiplayerEnemyTraps.Clear();
        }
    }

    public static class Audio
    {
        public class Sound : Il2CppSystem.Object { public AudioClip Clip; public string Bus; }
        public static AudioSource Source;
        public static Sound UI(AudioClip clip) => new Sound { Clip = clip, Bus = "UI" };
        public static void Play(Sound sound)
        {
            if (sound?.Clip == null) return;
            Source?.PlayOneShot(sound.Clip);
            GameLog.Line($"Sound: {sound.Clip.name} ({sound.Bus})");
        }
    }

    // Scene loading: Begin(name).Load() loads at the start of the next frame, like Unity's async load.
    public class Scene : Il2CppSystem.Object
    {
        public static readonly string[] Names = { "MainMenu", "KingSelection", "Gameplay" };
        public string Name;
        public static Scene Begin(string name) => new Scene { Name = name };
        public static bool Contains(string name) => Array.IndexOf(Names, name) >= 0;
        public void Load()
        {
            if (!Contains(Name)) throw new ArgumentException($"Unknown scene '{Name}'");
            GameLog.Line($"Loading scene {Name}");
            UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(Name);
        }
    }

    public static class NewRunSettings
    {
        public static WaveData LastRun;

        // Starts a fresh run with the king picked in King Selection and loads the Gameplay scene.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartNewGame(KingSo king)
        {
            Wave.Options ??= new RunOptions();
            Wave.Data = LastRun = new WaveData
            {
                Seed = new System.Random().Next(1, int.MaxValue),
                King = king,
                IsMultiplayer = MultiplayerManager.Session != null,
                PlayerMaxLives = 3,
                PlayerLives = 3,
                Wave = 0,
            };
            Wave.CurrentWaveProperties = null;
            KingdomAreaManager.UsedAtLeastOneCardThisWave = false;
            GameLog.Line($"New game: king {king?.name ?? "none"}, seed {Wave.Data.Seed}, multiplayer={Wave.Data.IsMultiplayer}");
            Scene.Begin("Gameplay").Load();
        }
    }
}
