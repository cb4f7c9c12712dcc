/*
 * Hosts the PvP overlay, a Unity component that ticks the Steam and match-controller singletons
 * every frame, toggles the drawer on F9, and builds its uGUI canvas lazily on the first frame the
 * build can run. Once built, each frame refreshes the HUD, the match-over modal and the lobby
 * drawer from PvPMatchController state. The overlay owns the drawer visibility and the
 * modal-dismissed flag, and the views change them only through callbacks given at construction.
 * PvPHudView receives the dismissal flag by ref and may clear it, so it is refreshed before the
 * modal, which then reads the updated value in the same frame.
 */
using System;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Newtonsoft.Json;
using _9_Kings_Mod.Networking;
using _9_Kings_Mod.Gameplay;

namespace _9_Kings_Mod.UI
{
    /// <summary>
    /// Root in-game PvP overlay — composes the emergency banner, lobby drawer, and match-over modal.
    /// </summary>
    public class PvPDebugOverlay : MonoBehaviour
    {
        /// <summary>
        /// Created in TryBuildNativeUI, so it stays null until the UI has been built.
        /// </summary>
        private PvPUiTheme? _theme;

        private Canvas? _canvas;

        private PvPLobbyPanel? _lobbyPanel;
        private PvPHudView?    _hudView;
        private PvPMatchOverModal? _matchOverModal;

        private bool _visible = false; // Drawer starts hidden — player toggles with F9

        /// <summary>
        /// Last observed IsMatchActive value, kept so the drawer is closed once on each transition
        /// rather than on every frame.
        /// </summary>
        private bool _wasMatchActive;
        /// <summary>
        /// Set true by the modal's dismiss callback, set false by the Results button, and cleared
        /// by PvPHudView.Refresh outside the match-over phase.
        /// </summary>
        private bool _matchOverModalDismissed;

        /// <summary>
        /// Update attempts the build on each frame until one of these flags is set, and a failed
        /// build is never retried, so the views are then never refreshed.
        /// </summary>
        private bool _uiBuilt;
        private bool _uiBuildFailed;

        /// <summary>
        /// Il2CppInterop needs this native-pointer constructor for managed classes used as Unity
        /// components.
        /// </summary>
        public PvPDebugOverlay(IntPtr ptr) : base(ptr) { }

        private void Awake()
        {
            // Both singletons are initialized here, before the first Update ticks them.
            SteamPvPManager.Instance.Initialize();
            PvPMatchController.Instance.Initialize();
            Plugin.Log?.LogInfo("PvPDebugOverlay active (Native Main Menu + In-Match uGUI). Press F9 to toggle in-match overlay.");
        }

        private void Update()
        {
            // The networking and match logic are ticked even when the UI failed to build.
            SteamPvPManager.Instance.Update();
            PvPMatchController.Instance.Update();

            // Handle F9 key toggle via new Unity Input System API
            try
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb != null && kb.f9Key != null && kb.f9Key.wasPressedThisFrame)
                {
                    _visible = !_visible;
                }
            }
            catch { }

            if (!_uiBuilt && !_uiBuildFailed)
            {
                TryBuildNativeUI();
            }

            if (_uiBuilt && _canvas != null)
            {
                try
                {
                    _theme?.TickFontResolution();
                    PvPNativeMainMenu.Instance.Update();

                    PvPMatchController controller = PvPMatchController.Instance;

                    // Hide the drawer whenever a match starts or ends
                    bool active = controller.IsMatchActive;
                    // For example, when a match starts the value goes from false to true and the
                    // drawer closes, and when it ends it closes again, even if F9 had opened it.
                    if (active != _wasMatchActive)
                    {
                        _wasMatchActive = active;
                        _visible = false;
                    }

                    // The HUD must run before the modal because it may reset the dismissal flag
                    // through the ref parameter.
                    _hudView?.Refresh(controller, ref _matchOverModalDismissed);
                    _matchOverModal?.Refresh(controller, _matchOverModalDismissed);

                    _lobbyPanel?.Refresh(_visible);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogError($"[PvPDebugOverlay] uGUI Refresh error: {ex}");
                }
            }
        }

        private void TryBuildNativeUI()
        {
            try
            {
                // The theme is prepared first because the native menu and every view take it.
                _theme = new PvPUiTheme();
                _theme.EnsureResources();
                PvPNativeMainMenu.Instance.SetTheme(_theme);

                // A sorting order of 5000 draws this canvas over overlay canvases with a lower
                // order.
                _canvas = PvPUiFactory.CreateRootCanvas("NineKingsPvP_UICanvas", sortingOrder: 5000);

                Transform canvasRoot = _canvas.transform;

                // The lambdas capture the overlay's fields, so the views can change its state
                // without holding a reference to the overlay.
                _hudView = new PvPHudView(canvasRoot, _theme,
                    onReopenMatchOverModal: () => _matchOverModalDismissed = false,
                    onToggleInMatchDrawer: () => _visible = !_visible);

                _lobbyPanel = new PvPLobbyPanel(canvasRoot, _theme,
                    onToggleVisible: () => _visible = !_visible);

                _matchOverModal = new PvPMatchOverModal(canvasRoot, _theme,
                    onDismiss: () => _matchOverModalDismissed = true);

                // The drawer is refreshed as hidden straight after construction, matching the
                // initial value of _visible.
                _lobbyPanel.Refresh(false);

                _uiBuilt = true;
                Plugin.Log?.LogInfo("[PvPUI] Native uGUI Canvas + In-Match views initialized (hidden until match starts).");
            }
            catch (Exception ex)
            {
                // Once this is set, Update stops calling TryBuildNativeUI.
                _uiBuildFailed = true;
                Plugin.Log?.LogError($"[PvPUI] Failed to build native uGUI Canvas: {ex}");
            }
        }

        private void OnApplicationQuit()
        {
            // Leaves the Steam lobby when the game quits.
            SteamPvPManager.Instance.LeaveLobby();
        }
    }

    /// <summary>
    /// Authoritative in-battle HUD: emergency banner with Force Start / Results / drawer toggle, and clash-resolution toast.
    /// </summary>
    internal sealed class PvPHudView
    {
        /// <summary>
        /// Supplies the sprites and palette for building and for recolouring in Refresh.
        /// </summary>
        private readonly PvPUiTheme _theme;

        // Emergency banner
        private PvPPanelFrame? _bannerFrame;
        private TextMeshProUGUI? _bannerText;
        private PvPButton? _forceStartBtn;
        private PvPButton? _reopenModalBtn;
        /// <summary>
        /// Every banner control is created once and then shown or hidden by Refresh.
        /// </summary>
        private PvPButton? _menuToggleBtn; // Toggles the in-match drawer

        // Clash-resolution toast
        private PvPPanelFrame? _toastFrame;
        private TextMeshProUGUI? _toastTitle;
        private TextMeshProUGUI? _toastSubtitle;

        /// <summary>
        /// These callbacks change flags owned by PvPDebugOverlay.
        /// </summary>
        private readonly Action _onReopenMatchOverModal;
        private readonly Action _onToggleInMatchDrawer;

        /// <summary>
        /// Both panels are built inactive, and Refresh alone decides when they appear.
        /// </summary>
        public PvPHudView(Transform canvasRoot, PvPUiTheme theme, Action onReopenMatchOverModal, Action onToggleInMatchDrawer)
        {
            _theme = theme;
            _onReopenMatchOverModal = onReopenMatchOverModal;
            _onToggleInMatchDrawer = onToggleInMatchDrawer;

            BuildBanner(canvasRoot);
            BuildToast(canvasRoot);
        }

        private void BuildBanner(Transform canvasRoot)
        {
            // The banner is pinned by its top-left corner, 248 units right of and 14 units below
            // the canvas's top-left corner, at 380 by 38; Refresh may widen it.
            var p = _theme.Palette;
            _bannerFrame = PvPUiFactory.CreateFramedPanel(canvasRoot, "PvPHudBanner", _theme.PanelFillSprite, _theme.PanelFrameSprite, p.HeaderBg, p.PanelBorder, showAccentWash: true);
            RectTransform bannerRect = _bannerFrame.Rect;
            bannerRect.anchorMin = new Vector2(0, 1);
            bannerRect.anchorMax = new Vector2(0, 1);
            bannerRect.pivot = new Vector2(0, 1);
            bannerRect.anchoredPosition = new Vector2(248, -14);
            bannerRect.sizeDelta = new Vector2(380, 38);

            // The layout controls child sizes without force-expanding them, so the buttons keep
            // their fixed widths and the text, with a flexible width of 1, takes the remaining
            // space.
            var bannerLayout = _bannerFrame.Root.AddComponent<HorizontalLayoutGroup>();
            bannerLayout.padding = new RectOffset(12, 8, 4, 4);
            bannerLayout.spacing = 8;
            bannerLayout.childAlignment = TextAnchor.MiddleLeft;
            bannerLayout.childControlWidth = true;
            bannerLayout.childControlHeight = true;
            bannerLayout.childForceExpandWidth = false;
            bannerLayout.childForceExpandHeight = false;

            _bannerText = PvPUiFactory.CreateText(_bannerFrame.Root.transform, _theme, "BannerText", "", 15f, p.TextPrimary, TextAlignmentOptions.MidlineLeft, true, false, true);
            _bannerText.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            // Force Start calls the match controller directly, while the other two buttons go
            // through the overlay callbacks.
            _forceStartBtn = PvPUiFactory.CreateButton(_bannerFrame.Root.transform, _theme, "ForceStartBtn", "Force Start",
                PvPButtonVariant.Danger, () => PvPMatchController.Instance.ForceStartBattleNow(), fontSize: 13f, minHeight: 28f, fixedWidth: 98f);
            _reopenModalBtn = PvPUiFactory.CreateButton(_bannerFrame.Root.transform, _theme, "ReopenResultsBtn", "Results",
                PvPButtonVariant.Gold, () => _onReopenMatchOverModal?.Invoke(), fontSize: 13f, minHeight: 28f, fixedWidth: 82f);
            _menuToggleBtn = PvPUiFactory.CreateButton(_bannerFrame.Root.transform, _theme, "MenuToggleBtn", "F9",
                PvPButtonVariant.Secondary, () => _onToggleInMatchDrawer?.Invoke(), fontSize: 12f, minHeight: 28f, fixedWidth: 40f);

            _bannerFrame.Root.SetActive(false);
        }

        private void BuildToast(Transform canvasRoot)
        {
            var p = _theme.Palette;
            // The toast hangs from the top centre, 104 units below the top edge, at 620 by 66.
            _toastFrame = PvPUiFactory.CreateFramedPanel(canvasRoot, "PvPClashToast", _theme.PanelFillSprite, _theme.PanelFrameSprite, p.InfoFill, p.InfoBorder, showAccentWash: false);
            RectTransform toastRect = _toastFrame.Rect;
            toastRect.anchorMin = new Vector2(0.5f, 1);
            toastRect.anchorMax = new Vector2(0.5f, 1);
            toastRect.pivot = new Vector2(0.5f, 1);
            toastRect.anchoredPosition = new Vector2(0, -104);
            toastRect.sizeDelta = new Vector2(620, 66);

            // Width is force-expanded so both text lines span the panel, while heights stay at the
            // text's preferred size.
            var toastLayout = _toastFrame.Root.AddComponent<VerticalLayoutGroup>();
            toastLayout.padding = new RectOffset(18, 18, 9, 9);
            toastLayout.spacing = 4f;
            toastLayout.childAlignment = TextAnchor.MiddleCenter;
            toastLayout.childControlWidth = true;
            toastLayout.childControlHeight = true;
            toastLayout.childForceExpandWidth = true;
            toastLayout.childForceExpandHeight = false;

            _toastTitle = PvPUiFactory.CreateText(_toastFrame.Root.transform, _theme, "ToastTitle", "", 22f, p.TextPrimary, TextAlignmentOptions.Center, true, false, true);
            _toastSubtitle = PvPUiFactory.CreateText(_toastFrame.Root.transform, _theme, "ToastSubtitle", "", 16f, p.TextSecondary, TextAlignmentOptions.Center, false, false, true);

            _toastFrame.Root.SetActive(false);
        }

        /// <summary>
        /// The banner shows only while a match is active and StatusBanner is non-empty; otherwise
        /// both panels are hidden and the method returns before the dismissal reset, so the flag
        /// keeps its value.
        /// </summary>
        public void Refresh(PvPMatchController match, ref bool matchOverModalDismissed)
        {
            bool bannerActive = match.IsMatchActive && !string.IsNullOrEmpty(match.StatusBanner);
            if (_bannerFrame.Root.activeSelf != bannerActive) _bannerFrame.Root.SetActive(bannerActive);

            if (!bannerActive)
            {
                if (_toastFrame.Root.activeSelf) _toastFrame.Root.SetActive(false);
                return;
            }

            var p = _theme.Palette;
            // Waiting for the opponent counts as a warning, while being in battle or ready to
            // start counts as the clash start.
            bool clashWarning = match.IsMatchActive && match.TurnPhase == PvPTurnPhase.ClashWaitingForOpponent;
            bool clashStart = match.IsMatchActive && (match.TurnPhase == PvPTurnPhase.ClashInBattle || match.TurnPhase == PvPTurnPhase.ClashReadyToStart);

            // Reset the match-over modal dismissal outside the match-over phase
            bool matchOverPhase = match.IsMatchActive && match.TurnPhase == PvPTurnPhase.MatchOver;
            if (!matchOverPhase) matchOverModalDismissed = false;
            // Results appears only after the player has closed the modal during the match-over
            // phase, and pressing it clears the flag so the modal shows again.
            bool reopenVisible = matchOverPhase && matchOverModalDismissed;

            Color bannerFill, bannerBorder;
            // The first matching state picks the colours: Victory gives success colours, Defeat
            // gives danger colours and any other outcome gives warning colours, then the clash
            // states follow and finally the default header colours.
            if (matchOverPhase)
            {
                if (match.MatchOutcome == PvPMatchOutcome.Victory) { bannerFill = p.SuccessFill; bannerBorder = p.SuccessBorder; }
                else if (match.MatchOutcome == PvPMatchOutcome.Defeat) { bannerFill = p.DangerFill; bannerBorder = p.DangerBorder; }
                else { bannerFill = p.WarningFill; bannerBorder = p.WarningBorder; }
            }
            else if (clashWarning)
            {
                bannerFill = p.WarningFill; bannerBorder = p.WarningBorder;
            }
            else if (clashStart)
            {
                // The clash start keeps the danger fill but uses a gold border.
                bannerFill = p.DangerFill; bannerBorder = p.GoldAccent;
            }
            else
            {
                bannerFill = p.HeaderBg; bannerBorder = p.PanelBorder;
            }

            _bannerFrame.SetColors(bannerFill, bannerBorder);

            _bannerText.color = p.TextPrimary;
            PvPUiFactory.SetTextIfChanged(_bannerText, match.StatusBanner);

            // Force Start appears only while waiting for the opponent, and the F9 toggle is hidden
            // during the match-over phase.
            _forceStartBtn.SetVisible(clashWarning);
            _reopenModalBtn.SetVisible(reopenVisible);
            _menuToggleBtn.SetVisible(!matchOverPhase);

            // Wider banner while the Force Start button is shown
            float bannerWidth = clashWarning ? 430f : 380f;
            if (Mathf.Abs(_bannerFrame.Rect.sizeDelta.x - bannerWidth) > 1f)
                _bannerFrame.Rect.sizeDelta = new Vector2(bannerWidth, 38f);
            _bannerText.alignment = TextAlignmentOptions.MidlineLeft;

            // Render clash-resolution toast
            bool toastActive = match.HasActiveClashToast && !matchOverPhase;
            if (_toastFrame.Root.activeSelf != toastActive) _toastFrame.Root.SetActive(toastActive);

            if (toastActive)
            {
                Color toastFill, toastBorder;
                // The tone 1 maps to success, -1 to danger and 2 to warning, and any other value
                // falls back to the info colours.
                switch (match.ClashToastTone)
                {
                    case 1:  toastFill = p.SuccessFill; toastBorder = p.SuccessBorder; break;
                    case -1: toastFill = p.DangerFill;  toastBorder = p.DangerBorder; break;
                    case 2:  toastFill = p.WarningFill; toastBorder = p.WarningBorder; break;
                    default: toastFill = p.InfoFill;    toastBorder = p.InfoBorder; break;
                }

                _toastFrame.SetColors(toastFill, toastBorder);

                _toastTitle.color = p.TextPrimary;
                _toastSubtitle.color = p.TextSecondary;

                PvPUiFactory.SetTextIfChanged(_toastTitle, match.ClashToastTitle);

                // An empty subtitle deactivates its object, and because the vertical layout skips
                // inactive children, the title is then centred alone.
                bool hasSubtitle = !string.IsNullOrEmpty(match.ClashToastSubtitle);
                if (_toastSubtitle.gameObject.activeSelf != hasSubtitle) _toastSubtitle.gameObject.SetActive(hasSubtitle);

                if (hasSubtitle)
                {
                    PvPUiFactory.SetTextIfChanged(_toastSubtitle, match.ClashToastSubtitle);
                }
            }
        }
    }

}
