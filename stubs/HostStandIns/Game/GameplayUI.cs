// Stand-in for the game's assemblies (namespaces GameplayInterface, Cards, StalemateSystem and the
// scene managers of Gameplay): the gameplay UI views (placing, shop, hand, end UI, multiplayer
// screens), store cards, the stalemate system and the gameplay start-up, so the mod's code runs
// without the game. Views are GameObjects with buttons the runner can click by name.
using System;
using System.Runtime.CompilerServices;
using Core;
using Core.Kingdoms;
using MultiplayerSystems;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Cards
{
    public class CardData : ScriptableObject
    {
        public int TroopQuantity;
    }

    // A card shown in the hand or the shop.
    public class HandCard : MonoBehaviour
    {
        public CardData Card;
    }
}

namespace GameplayInterface
{
    using Cards;

    public class GameplayUI : MonoBehaviour
    {
        public static GameplayUI Instance;
        public static GameplayUI_ChangeSpeedView ChangeSpeedView;
        public static GameplayUI_Hand HandCards;
        public static GameplayUI_PlacingView PlacingView;
        public static GameplayUI_ShopView ShopView;
        public static GameplayUI_EndUI EndUI;
        public static GameplayUI_PauseMenu PauseMenu;
        public static StalemateSystem.GameplayUI_Stalemate Stalemate;
        public static GameplayUI_MultiplayerScreen MultiplayerScreen;
        public static GameplayUI_MultiplayerLeaderboard Leaderboard;
        public static GameplayUI_MultiplayerEnemyDeathScreen EnemyDeathScreen;
        public static GameplayUI_GauntletWonScreen GauntletWonScreen;
        public static GameplayUI_DiplomatView DiplomatView;
        public static bool ShowingUI, ShowingSingleUI, ShowingEndUIEvents, SkipNextUI, m_ApplyConstructionPitGrant;
        public static Il2CppSystem.Collections.Generic.List<GameObject> m_NextUIs = new();

        public static bool AnyUIActive() => ShowingUI || GameplayUI_ShopView.OnScreen || GameplayUI_PauseMenu.PauseMenuOnScreen || m_NextUIs.Count > 0;

        private void Awake() { Instance = this; }
        private void OnDestroy()
        {
            if (Instance != this) return;
            Instance = null;
            ChangeSpeedView = null; HandCards = null; PlacingView = null; ShopView = null; EndUI = null; PauseMenu = null;
            Stalemate = null; MultiplayerScreen = null; Leaderboard = null; EnemyDeathScreen = null; GauntletWonScreen = null; DiplomatView = null;
            ShowingUI = ShowingSingleUI = ShowingEndUIEvents = false;
            GameplayUI_ShopView.OnScreen = false;
            m_NextUIs.Clear();
        }

        // After a battle: the multiplayer screens (in a multiplayer run), then the shop.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CallEndWaveUIs()
        {
            ShowingEndUIEvents = true;
            if (MultiplayerManager.Session != null)
            {
                MultiplayerScreen?.Show();
                Leaderboard?.Show();
                if (MultiplayerManager.Session.OpponentDiedThisWave)
                {
                    MultiplayerManager.Session.OpponentDiedThisWave = false;
                    RegisterMultiplayerEnemyDeathDiplomacy();
                    DiplomatView?.TryJumpToMultiplayerVictoryWave();
                }
            }
            if (ShopView != null)
            {
                ShopView.CreateStoreCards();
                ShopView.Show();
            }
            ShowingEndUIEvents = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterMultiplayerEnemyDeathDiplomacy()
        {
            GameLog.Line("Opponent defeated: enemy-death diplomacy registered");
            if (DiplomatView != null) m_NextUIs.Add(DiplomatView.gameObject);
            EnemyDeathScreen?.Show();
        }

        public static void HideEndWaveUIs()
        {
            foreach (MonoBehaviour v in new MonoBehaviour[] { MultiplayerScreen, Leaderboard, EnemyDeathScreen, GauntletWonScreen })
                if (v != null) v.gameObject.SetActive(false);
            m_NextUIs.Clear();
        }
    }

    // A simple full-screen view: Show activates it and logs.
    public class GameplayUI_SimpleView : MonoBehaviour
    {
        protected void ShowView(string what)
        {
            gameObject.SetActive(true);
            GameLog.Line(what);
        }
    }

    public class GameplayUI_Hand : MonoBehaviour
    {
        public bool ForceHidden, RaycastEnabled = true;
        public void EnableRaycast(bool enable) => RaycastEnabled = enable;
        public void Hide() => gameObject.SetActive(false);
        public void Show() { if (!ForceHidden) gameObject.SetActive(true); }
    }

    public class GameplayUI_PlacingView : MonoBehaviour
    {
        public Button m_StartBattleButton, m_EnemyMapButton;

        // Shows the build phase of the coming year; in single player its enemies spawn now.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show()
        {
            gameObject.SetActive(true);
            GameplayUI.HandCards?.Show();
            var data = Wave.Data;
            if (data != null && !data.IsMultiplayer && (Wave.Enemies == null || Wave.Enemies.Count == 0)) Wave.SpawnWave();
            if (m_EnemyMapButton != null) m_EnemyMapButton.gameObject.SetActive(MultiplayerManager.Session != null);
            if (MultiplayerManager.Session != null) SyncMultiplayerScreenLayout();
            GameLog.Line($"Placing view shown (year {(data?.Wave ?? 0) + 1} next, lives {PlayerLife.Instance?.HealthPoints ?? 0})");
        }

        public void Hide() => gameObject.SetActive(false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartBattle()
        {
            GameLog.Line("Start Battle");
            Next();
        }

        // The shared wave advance of Start Battle and a placed card.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Next()
        {
            // A year never starts while the previous battle is still running.
            if (Wave.Data == null || Wave.Data.CombatOn) return;
            Hide();
            Wave.Data.Wave++;
            KingdomAreaManager.UsedAtLeastOneCardThisWave = false;
            Wave.StartWave();
        }

        // In a multiplayer run the placing view makes room for the multiplayer screen.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncMultiplayerScreenLayout()
        {
            if (transform is RectTransform rt) rt.anchoredPosition = new Vector2(0f, -120f);
        }
    }

    public class GameplayUI_ShopView : MonoBehaviour
    {
        public static bool OnScreen;
        /// <summary>
        /// In this stub, shop cards come only from these eight fixed names.
        /// </summary>
        private static readonly string[] s_Pool = { "Card_Spearmen", "Card_Archers", "Card_Farm", "Card_Knights", "Card_Wall", "Card_Mage", "Card_Tower", "Card_Militia" };
        public bool m_IsTreasureShop;
        public Il2CppSystem.Collections.Generic.List<HandCard> m_Cards = new();
        public Button m_RerollButton, m_CloseButton;
        public TextMeshProUGUI m_Title;
        public Transform m_CardHolder;
        public int m_Rerolls;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateStoreCards()
        {
            foreach (var c in m_Cards.ToArray()) if (c != null) UnityEngine.Object.DestroyImmediate(c.gameObject);
            m_Cards.Clear();
            // The draw is fully determined by the run's seed, the year and the reroll count. With
            // no run and no rerolls this is new Random(0), so the same inputs always give the same
            // three cards.
            var rng = new System.Random((Wave.Data?.Seed ?? 0) ^ ((Wave.Data?.Wave ?? 0) * 7919) ^ (m_Rerolls * 104729));
            var names = new System.Collections.Generic.List<string>();
            for (int i = 0; i < 3; i++)
            {
                string card = s_Pool[rng.Next(s_Pool.Length)];
                var go = UiBuild.Node("StoreCard_" + i, m_CardHolder);
                go.AddComponent<Image>();
                UiBuild.Label("Text", go.transform, card);
                var hc = go.AddComponent<HandCard>();
                hc.Card = ScriptableObject.CreateInstance<CardData>();
                hc.Card.name = card;
                // The troop count is fixed here: 0 when the name contains Farm, Wall or Tower, and
                // 5 for any other card.
                hc.Card.TroopQuantity = card.Contains("Farm") || card.Contains("Wall") || card.Contains("Tower") ? 0 : 5;
                m_Cards.Add(hc);
                names.Add(card);
            }
            Update_HolderPosition();
            UpdateNavigations();
            GameLog.Line("Shop cards: " + string.Join(", ", names));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show()
        {
            OnScreen = true;
            GameplayUI.ShowingUI = true;
            gameObject.SetActive(true);
            if (m_Title != null && string.IsNullOrEmpty(m_Title.text)) m_Title.text = "Shop";
            GameLog.Line($"Shop shown ({m_Cards.Count} cards)");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reroll()
        {
            m_Rerolls++;
            GameLog.Line("Shop rerolled");
            CreateStoreCards();
        }

        // Closing the shop ends the after-battle UIs and opens the next year's placing view.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hide()
        {
            OnScreen = false;
            GameplayUI.ShowingUI = false;
            gameObject.SetActive(false);
            GameLog.Line("Shop closed");
            GameplayUI.HideEndWaveUIs();
            GameplayUI.PlacingView?.Show();
        }

        public void Update_HolderPosition()
        {
            for (int i = 0; i < m_Cards.Count; i++)
                if (m_Cards[i] != null) m_Cards[i].transform.localPosition = new Vector3((i - (m_Cards.Count - 1) / 2f) * 220f, 0f, 0f);
        }

        public void UpdateNavigations()
        {
            if (m_RerollButton == null || m_CloseButton == null) return;
            m_RerollButton.navigation = new Navigation { mode = Navigation.Mode.Explicit, m_SelectOnRight = m_CloseButton };
            m_CloseButton.navigation = new Navigation { mode = Navigation.Mode.Explicit, m_SelectOnLeft = m_RerollButton };
        }
    }

    public class GameplayUI_EndUI : MonoBehaviour
    {
        public AudioClip winSFX, loseSFX;
        public ParticleSystem confettiParticles;
        public TextMeshProUGUI m_Title;

        public void Show(bool victory)
        {
            gameObject.SetActive(true);
            if (m_Title != null) m_Title.text = victory ? "Victory" : "Defeat";
            if (victory) confettiParticles?.Play();
            Audio.Play(Audio.UI(victory ? winSFX : loseSFX));
            GameLog.Line($"End screen: {(victory ? "Victory" : "Defeat")}");
        }
    }

    public class GameplayUI_DiplomatView : MonoBehaviour
    {
        public static bool OnScreen;

        // After an opponent's death: with every opponent dead the gauntlet is won.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryJumpToMultiplayerVictoryWave()
        {
            var s = MultiplayerManager.Session;
            if (s == null || !s.AllOpponentsDead) return false;
            GameLog.Line("All opponents defeated: jumping to the multiplayer victory");
            GameplayUI.GauntletWonScreen?.Show();
            GameplayUI.MultiplayerScreen?.ShowResults();
            return true;
        }
    }

    public class GameplayUI_MerchantView : MonoBehaviour { public static bool OnScreen; }
    public class GameplayUI_PolicyView : MonoBehaviour { public static bool OnScreen; }
    public class GameplayUI_ProphetView : MonoBehaviour { public static bool OnScreen; }

    public class GameplayUI_MultiplayerScreen : GameplayUI_SimpleView
    {
        public TextMeshProUGUI m_Faces;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show()
        {
            ShowView("Multiplayer screen shown");
            PopulateEnemyFaces();
            UpdateFaces();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PopulateEnemyFaces()
        {
            var s = MultiplayerManager.Session;
            var names = new System.Collections.Generic.List<string>();
            for (int i = 0; s?.runs != null && i < s.runs.Length; i++)
                if (s.runs[i] != null) names.Add(s.runs[i].player?.username ?? ("Player " + s.runs[i].playerId));
            if (m_Faces != null) m_Faces.text = string.Join(" | ", names);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateFaces()
        {
            var s = MultiplayerManager.Session;
            var parts = new System.Collections.Generic.List<string>();
            for (int i = 0; s?.runs != null && i < s.runs.Length; i++)
                if (s.runs[i] != null) parts.Add($"{s.runs[i].player?.username ?? "?"} {s.runs[i].currentHP} HP");
            if (m_Faces != null) m_Faces.text = string.Join(" | ", parts);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowResults() => ShowView("Multiplayer results shown");
    }

    public class GameplayUI_MultiplayerLeaderboard : GameplayUI_SimpleView
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show() => ShowView("Multiplayer leaderboard shown");
    }

    public class GameplayUI_MultiplayerEnemyDeathScreen : GameplayUI_SimpleView
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show() => ShowView("Opponent death screen shown");
    }

    public class GameplayUI_GauntletWonScreen : GameplayUI_SimpleView
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show() => ShowView("Gauntlet won screen shown");
    }
}

namespace StalemateSystem
{
    // Raises the stalemate when a battle runs longer than the options allow.
    public class StalemateManager : MonoBehaviour
    {
        public static StalemateManager Instance;
        public float _combatActivatedSeconds, _lastDamageTime;
        private bool m_WasCombatOn;

        private void Awake() { Instance = this; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            var data = Wave.Data;
            bool combat = data != null && data.CombatOn;
            if (combat && !m_WasCombatOn) _combatActivatedSeconds = _lastDamageTime = Time.time;
            m_WasCombatOn = combat;
            if (!combat || data.StalemateActive || Wave.Options == null) return;
            float limit = data.IsMultiplayer ? Wave.Options.StalemateStartMultiplayer : Wave.Options.StalemateStart;
            if (Wave.CurrentBattleDuration >= limit) OnEnableStalemate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnableStalemate()
        {
            if (Wave.Data == null) return;
            Wave.Data.StalemateActive = true;
            GameLog.Line($"Stalemate enabled after {Wave.CurrentBattleDuration:0.0} s");
            GameplayInterface.GameplayUI.Stalemate?.Show();
        }
    }

    public class GameplayUI_Stalemate : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show()
        {
            gameObject.SetActive(true);
            GameLog.Line("Stalemate UI shown");
        }

        public void Hide() => gameObject.SetActive(false);
    }
}

namespace Gameplay
{
    using GameplayInterface;

    public enum WaveStatus { None, InProgress, Victory, Defeat }

    public class GameplayManager : MonoBehaviour
    {
        public static GameplayManager Instance;
        public static bool AutoAttack;

        private void Awake() { Instance = this; }

        // The Gameplay scene's start-up: life from the run, the speed view's state, the first placing view.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            var data = Wave.Data;
            if (data == null) { GameLog.Line("Gameplay started without a run"); return; }
            if (PlayerLife.Instance != null)
            {
                PlayerLife.Instance.MaxHealthPoints = data.PlayerMaxLives;
                PlayerLife.Instance.HealthPoints = data.PlayerLives;
                if (PlayerLife.Instance.m_LifeText != null) PlayerLife.Instance.m_LifeText.text = $"Lives {data.PlayerLives}/{data.PlayerMaxLives}";
            }
            GameLog.Line($"Gameplay started: king {data.King?.name ?? "?"}, seed {data.Seed}, lives {data.PlayerLives}, multiplayer={data.IsMultiplayer}");
            GameplayUI.ChangeSpeedView?.ApplyInitialState();
            GameplayUI.PlacingView?.Show();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetAutoAttack(bool enable)
        {
            if (AutoAttack != enable) GameLog.Line($"Auto-attack {(enable ? "ON" : "OFF")}");
            AutoAttack = enable;
            if (Wave.PlayerBase != null) Wave.PlayerBase.forceAutoAttack = enable;
        }
    }

    // The opponent's map preview in a multiplayer run (the placing view's "EnemyMapBtn").
    public class GameplayMultiplayerManager : MonoBehaviour
    {
        public static GameplayMultiplayerManager Instance;
        public bool PreviewShown, PreviewInteractive;

        private void Awake() { Instance = this; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanToggleEnemyMapPreview() => MultiplayerManager.Session != null && Wave.Data != null && !Wave.Data.CombatOn && Wave.MultiplayerMap != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanInteractWithEnemyMapPreview() => PreviewShown && MultiplayerManager.Session != null;

        public void ToggleEnemyMapPreview()
        {
            if (!CanToggleEnemyMapPreview()) { GameLog.Line("Enemy map preview unavailable"); return; }
            PreviewShown = !PreviewShown;
            Wave.MultiplayerMap.SetActive(PreviewShown || Wave.Data.IsMultiplayer);
            PreviewInteractive = CanInteractWithEnemyMapPreview();
            GameLog.Line($"Enemy map preview {(PreviewShown ? "shown" : "hidden")}");
        }
    }
}
