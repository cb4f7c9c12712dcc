// Stand-in for the game's assemblies (namespaces MainMenuUI, KingSelectionUI, Core.UI, I2.Loc and
// Difficulty): the main menu with its panel and options screen, King Selection, the UI controller,
// the localisation component and the difficulty assets, so the mod's code runs without the game.
using System;
using System.Runtime.CompilerServices;
using Core;
using Core.Entities;
using Core.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace I2.Loc
{
    // Puts the localised text of its term on the TMP text of its GameObject whenever it is enabled.
    public class Localize : MonoBehaviour
    {
        public static readonly System.Collections.Generic.Dictionary<string, string> Table = new()
        {
            ["Menu/Start"] = "Start", ["Menu/Options"] = "Options", ["Menu/Back"] = "Back",
        };
        public string mTerm;

        public void SetTerm(string term) { mTerm = term; OnLocalize(); }

        private void OnEnable() => OnLocalize();

        /// <summary>
        /// This stub looks a term up only in its fixed three-entry Table and writes the result only
        /// to a TMP_Text on the same GameObject, so a term missing from the Table leaves the text
        /// as it was. I2 Localization instead resolves terms through its LocalizationManager from
        /// the loaded language sources.
        /// </summary>
        public void OnLocalize()
        {
            var text = GetComponent<TMP_Text>();
            if (text != null && mTerm != null && Table.TryGetValue(mTerm, out var s)) text.text = s;
        }
    }
}

namespace Core.UI
{
    public class UISubController : MonoBehaviour
    {
        public virtual void Show() => gameObject.SetActive(true);
        public virtual void Hide() => gameObject.SetActive(false);
    }

    // Owns a screen's sub-screens (e.g. the main menu's options).
    public class UIController : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<UISubController> m_SubControllers = new();
        public T GetSubController<T>() where T : UISubController
        {
            foreach (var s in m_SubControllers) if (s is T t && t != null) return t;
            return null;
        }
    }
}

namespace MainMenuUI
{
    public class MainMenuUI_MainPanel : MonoBehaviour
    {
        public Button startBtn, optionsBtn;
        public void HidePanel() => gameObject.SetActive(false);
        public void ShowPanel() => gameObject.SetActive(true);
    }

    public class MainMenuUI_Options : UISubController
    {
        public Image _background;
    }

    public class MainMenuUI_Main : MonoBehaviour
    {
        public MainMenuUI_MainPanel _mainMenuPanel;
        public UIController Controller;
        public AudioClip m_ButtonClickSFX, m_PlayButtonSFX;
        public bool m_Initialized;

        // Called by the game once the menu is built: wires the panel's buttons.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            m_Initialized = true;
            if (_mainMenuPanel?.startBtn != null) _mainMenuPanel.startBtn.onClick.AddListener((UnityEngine.Events.UnityAction)OnStartBtn);
            if (_mainMenuPanel?.optionsBtn != null) _mainMenuPanel.optionsBtn.onClick.AddListener((UnityEngine.Events.UnityAction)OnOptionsBtn);
            GameLog.Line("Main menu initialized");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable()
        {
            if (!m_Initialized) return;
            _mainMenuPanel?.ShowPanel();
        }

        public void OnStartBtn()
        {
            Audio.Play(Audio.UI(m_PlayButtonSFX));
            GameLog.Line("Start -> King Selection");
            Scene.Begin("KingSelection").Load();
        }

        public void OnOptionsBtn()
        {
            Audio.Play(Audio.UI(m_ButtonClickSFX));
            _mainMenuPanel?.HidePanel();
            Controller?.GetSubController<MainMenuUI_Options>()?.Show();
        }

        public void OnOptionsBackBtn()
        {
            Audio.Play(Audio.UI(m_ButtonClickSFX));
            Controller?.GetSubController<MainMenuUI_Options>()?.Hide();
            _mainMenuPanel?.ShowPanel();
        }
    }
}

namespace KingSelectionUI
{
    public class KingSelection : MonoBehaviour
    {
        public static KingSo ForcePlayWithKing;
        public static bool ForceOpenPerkScreen;
        public static Il2CppSystem.Collections.Generic.List<KingSo> ForceDisableKings;

        private void Start()
        {
            if (ForcePlayWithKing == null) return;
            var k = ForcePlayWithKing;
            ForcePlayWithKing = null;
            PickKing(k);
        }

        public void PickKing(KingSo king)
        {
            if (king == null) return;
            if (ForceDisableKings != null && ForceDisableKings.Contains(king)) { GameLog.Line($"{king.name} is disabled"); return; }
            GameLog.Line($"King picked: {king.name}");
            NewRunSettings.StartNewGame(king);
        }

        public void Back() => Scene.Begin("MainMenu").Load();
    }
}

namespace Difficulty
{
    public class DifficultyLevelSO : ScriptableObject
    {
        public string Name;
        public int Index;
    }

    public class DifficultySO : ScriptableObject
    {
        public static DifficultySO Instance;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<DifficultyLevelSO> Levels;
        public int SelectedIndex;

        public DifficultyLevelSO GetLevel(int index) => Levels != null && index >= 0 && index < Levels.Length ? Levels[index] : null;
        public DifficultyLevelSO GetSelectedDifficulty() => GetLevel(SelectedIndex);

        internal static void Create()
        {
            if (Instance != null) return;
            string[] names = { "Peasant", "Squire", "Knight", "Lord", "Baron", "Count", "Duke", "Prince", "King" };
            Instance = CreateInstance<DifficultySO>();
            Instance.name = "Difficulty";
            Instance.Levels = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<DifficultyLevelSO>(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                var l = CreateInstance<DifficultyLevelSO>();
                l.Name = l.name = "Difficulty_" + names[i];
                l.Index = i;
                Instance.Levels[i] = l;
            }
        }
    }
}
