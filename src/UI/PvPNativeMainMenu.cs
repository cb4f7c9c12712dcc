/*
 * Adds a "1v1 PvP" entry to the game's root main menu and builds a hidden full-screen lobby screen
 * for it. The screen is then kept in step with the Steam lobby, the peer transport and the match
 * rules. AttachToMainMenu must run first: it clones the Options button into the new menu button
 * and builds the whole widget tree once. OpenScreen hides the native menu panel and shows the
 * screen, after which Update must be called every frame; it closes on Escape or else calls
 * Refresh, which reads SteamPvPManager, PvPMatchController and PvPTransportHost.Active and shows,
 * hides or rewrites widgets. Buttons only forward clicks to those same singletons, so most results
 * appear on the next Refresh rather than inside the click handler.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Core.Logging.Interpolation;
using Core.UI;
using MainMenuUI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;
using _9_Kings_Mod.Gameplay;
using _9_Kings_Mod.Networking;

namespace _9_Kings_Mod.UI
{
    /// <summary>
    /// Holds references into a single built widget tree and rewires it when a different main menu
    /// instance is attached.
    /// </summary>
    internal sealed class PvPNativeMainMenu
    {
        /// <summary>
        /// The one shared instance; every widget field below belongs to it, so attaching a new menu
        /// replaces these references rather than creating a second screen object.
        /// </summary>
        public static PvPNativeMainMenu Instance { get; } = new PvPNativeMainMenu();

        /// <summary>
        /// Friend-lobby rows are built once as a fixed pool of this size; any lobbies beyond the
        /// first four are not shown.
        /// </summary>
        private const int MaxFriendRows = 4;
        /// <summary>
        /// Only the newest entries of the Steam log, up to this many, are rendered in the Advanced
        /// drawer.
        /// </summary>
        private const int MaxLogLines = 6;

        /// <summary>
        /// Set through SetTheme or created in AttachToMainMenu; every Build method and Refresh
        /// dereference it and its Palette, so it must be non-null before they run.
        /// </summary>
        private PvPUiTheme _theme;
        /// <summary>
        /// Also acts as the identity key in AttachToMainMenu, where its Pointer is compared with
        /// the incoming menu's to skip a rebuild.
        /// </summary>
        private MainMenuUI_Main _mainMenu;
        private GameObject _menuBtnGo;
        private GameObject _screenRoot;
        /// <summary>
        /// Logical open flag; IsOpen additionally requires the root to exist and be active in the
        /// hierarchy, so a destroyed or hidden root reads as closed.
        /// </summary>
        private bool _isOpen;

        /// <summary>
        /// Copied from the native menu so PvP buttons sound like the game's own; when a clip is
        /// null the matching play method stays silent or falls back.
        /// </summary>
        private AudioClip _nativeClickSfx;
        private AudioClip _nativeStartSfx;

        private PvPBadge _stateBadge;
        private PvPBadge _pingBadge;
        private TextMeshProUGUI _matchupText;
        /// <summary>
        /// Hidden unless SteamPvPManager reports a non-empty LastRejectReason, which Refresh then
        /// copies into the banner text.
        /// </summary>
        private PvPPanelFrame _rejectBanner;
        private TextMeshProUGUI _rejectBannerText;

        private GameObject _lobbyCodeRow;
        private TextMeshProUGUI _lobbyCodeText;
        private PvPButton _copyCodeBtn;

        private GameObject _noLobbyGroup;
        private GameObject _friendsListRoot;
        private TextMeshProUGUI _clipboardErrorText;
        /// <summary>
        /// Unscaled-time deadline for the "copy a Lobby ID first" hint; the hint shows while
        /// Time.unscaledTime is below it, and 0 hides it on the next Refresh.
        /// </summary>
        private float _clipboardErrorUntil;
        /// <summary>
        /// Filled with exactly MaxFriendRows entries per build; a row's index is also the index
        /// captured by its Join button and the index into steam.FriendLobbies.
        /// </summary>
        private readonly List<FriendRow> _friendRows = new List<FriendRow>();

        private GameObject _inLobbyGroup;

        private PvPBadge _heartsBadge;
        private PvPBadge _roleBadge;
        private GameObject _hostSettingsGrid;
        private PvPButton _formatBtn;
        private PvPButton _diffBtn;
        private PvPButton _tieBtn;
        private PvPButton _seedBtn;
        private PvPButton _newSeedBtn;
        private GameObject _guestSettingsBox;
        private TextMeshProUGUI _guestSettingsText;
        private PvPButton _clashSpeedBtn;

        private PvPButton _advToggleBtn;
        private PvPPanelFrame _advCard;
        /// <summary>
        /// Refresh only updates the drawer's contents while this is true, so the drawer is brought
        /// up to date on the first Refresh after it is expanded.
        /// </summary>
        private bool _advancedExpanded;
        private GameObject _p2pTestRow;
        private PvPButton _pvpActiveToggleBtn;
        private TextMeshProUGUI _logText;
        private TextMeshProUGUI _footerHintText;
        private PvPButton _startMatchBtn;

        /// <summary>
        /// Unscaled-time deadline set 1.8 seconds after a successful copy; until then Refresh
        /// labels the copy button "Copied!".
        /// </summary>
        private float _copiedUntilTime;
        /// <summary>
        /// Together with _lastLogCount this caches the log state last rendered, so the log text is
        /// rebuilt only when the count or the newest entry changes.
        /// </summary>
        private string _lastLogTail;
        /// <summary>
        /// Starts at -1, a count no list can have, so the first Refresh with the drawer open always
        /// renders the log.
        /// </summary>
        private int _lastLogCount = -1;

        /// <summary>
        /// True only when the flag is set and the root object still exists and is active in the
        /// hierarchy.
        /// </summary>
        public bool IsOpen => _isOpen && _screenRoot != null && _screenRoot.activeInHierarchy;

        /// <summary>
        /// Widgets already built keep the sprites of the theme used when they were built; Refresh
        /// reads colors from the current theme's Palette on its next call.
        /// </summary>
        public void SetTheme(PvPUiTheme theme)
        {
            _theme = theme;
        }

        /// <summary>
        /// Safe to call repeatedly from the menu's lifecycle: a null menu is ignored and the same
        /// live menu with an intact button and screen is left untouched.
        /// </summary>
        public void AttachToMainMenu(MainMenuUI_Main mainMenu)
        {
            if (mainMenu == null) return;

            // The comparison is by the underlying native Pointer, and the Unity null checks also
            // catch objects destroyed by a scene reload, in which case the button and screen are
            // rebuilt.
            if (_mainMenu != null && _mainMenu.Pointer == mainMenu.Pointer && _menuBtnGo != null && _screenRoot != null)
            {
                return; // Already initialized
            }

            // Any exception during setup is logged instead of propagating into the caller.
            try
            {
                if (_theme == null) _theme = new PvPUiTheme();
                // Sprites and fonts must exist before the Build methods pass them to PvPUiFactory.
                _theme.EnsureResources();

                _mainMenu = mainMenu;
                // The screen is rebuilt hidden below, so the open flag is reset to match.
                _isOpen = false;

                _nativeClickSfx = mainMenu.m_ButtonClickSFX;
                _nativeStartSfx = mainMenu.m_PlayButtonSFX;

                // Button first, screen second; a click before the screen exists is harmless
                // because OpenScreen returns when _screenRoot is null.
                InjectRootMenuButton(mainMenu);
                BuildNativePvPScreen(mainMenu);

                Plugin.Log?.LogInfo("[PvPUI] Injected native '1v1 PvP' button & screen into Root Main Menu.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[PvPUI] Failed to attach native Root Main Menu integration: {ex}");
            }
        }

        /// <summary>
        /// Clones the native Options button so the new entry inherits its look and layout, then
        /// relabels it, replaces its click handler and splices it into controller navigation.
        /// </summary>
        private void InjectRootMenuButton(MainMenuUI_Main mainMenu)
        {
            var panel = mainMenu._mainMenuPanel;
            // Both Options (the template and parent) and Start (the position and navigation
            // anchor) are required; otherwise nothing is injected.
            if (panel == null || panel.optionsBtn == null || panel.startBtn == null)
            {
                Plugin.Log?.LogWarning("[PvPUI] MainMenuPanel buttons unavailable; skipping Root Menu button injection.");
                return;
            }

            Transform parent = panel.optionsBtn.transform.parent;
            if (parent == null) return;

            // A button left by an earlier attach is reused by name, so repeated attaches never add
            // a second entry; the reused button keeps the listener it already had.
            var existing = parent.Find("PvP1v1MenuButton");
            if (existing != null)
            {
                _menuBtnGo = existing.gameObject;
                return;
            }

            _menuBtnGo = UnityEngine.Object.Instantiate(panel.optionsBtn.gameObject, parent, false);
            _menuBtnGo.name = "PvP1v1MenuButton";
            int startBtnIndex = panel.startBtn.transform.GetSiblingIndex();
            // Places the entry directly after Start among its siblings: with Start at index 0 the
            // PvP button goes to index 1 and Options moves down by one.
            _menuBtnGo.transform.SetSiblingIndex(startBtnIndex + 1);

            // Must run before the label is set so the I2 Localize components copied from Options
            // cannot put the Options term back over "1v1 PvP".
            StripLocalization(_menuBtnGo);

            var texts = _menuBtnGo.GetComponentsInChildren<TMP_Text>(true);
            if (texts != null)
            {
                for (int i = 0; i < texts.Length; i++)
                {
                    if (texts[i] != null)
                        texts[i].text = "1v1 PvP";
                }
            }

            var btn = _menuBtnGo.GetComponent<Button>();
            if (btn != null)
            {
                // A fresh event discards every listener cloned from the Options button, so a click
                // only plays the sound and opens the PvP screen.
                btn.onClick = new Button.ButtonClickedEvent();
                btn.onClick.AddListener((Action)(() =>
                {
                    PlayClickSfx();
                    OpenScreen();
                }));

                // Wire navigation: startBtn -> PvP Button -> optionsBtn
                try
                {
                    var startNav = panel.startBtn.navigation;
                    var optNav = panel.optionsBtn.navigation;
                    var pvpNav = btn.navigation;

                    // Links are rewired only when Start uses explicit navigation, giving Start
                    // down to PvP and PvP up to Start and down to Options; Options' up link is
                    // changed only if it is explicit too.
                    if (startNav.mode == Navigation.Mode.Explicit)
                    {
                        startNav.m_SelectOnDown = btn;
                        panel.startBtn.navigation = startNav;

                        pvpNav.mode = Navigation.Mode.Explicit;
                        pvpNav.m_SelectOnUp = panel.startBtn;
                        pvpNav.m_SelectOnDown = panel.optionsBtn;
                        btn.navigation = pvpNav;

                        if (optNav.mode == Navigation.Mode.Explicit)
                        {
                            optNav.m_SelectOnUp = btn;
                            panel.optionsBtn.navigation = optNav;
                        }
                    }
                }
                catch { }
            }

            // The clone is forced active in case the source Options button was inactive when it
            // was copied.
            _menuBtnGo.SetActive(true);
        }

        /// <summary>
        /// Builds backdrop, centered window, header, the three body sections and footer, then
        /// leaves the whole tree hidden until OpenScreen.
        /// </summary>
        private void BuildNativePvPScreen(MainMenuUI_Main mainMenu)
        {
            // The cached rows and log state refer to the old tree that is destroyed below, so they
            // are reset before new widgets are created.
            _friendRows.Clear();
            _lastLogCount = -1;
            _lastLogTail = null;
            _advancedExpanded = false;

            // The screen is a sibling of the main menu so it can cover it; if the menu has no
            // parent, it is parented to the menu itself.
            var screenParent = mainMenu.transform.parent != null ? mainMenu.transform.parent : mainMenu.transform;
            var existingRoot = screenParent.Find("NineKingsPvP_NativeMenuScreen");
            if (existingRoot != null)
            {
                // Destroy takes effect at the end of the frame, so the old root may coexist
                // briefly with the new one of the same name; all fields point only to the new one.
                UnityEngine.Object.Destroy(existingRoot.gameObject);
            }

            // Default dim backdrop, replaced by the Options screen's background color only when
            // that color exists and is more than 20% opaque.
            Color bgColor = new Color(0.05f, 0.04f, 0.08f, 0.8f);
            try
            {
                var optionsScreen = mainMenu.Controller?.GetSubController<MainMenuUI_Options>();
                if (optionsScreen != null && optionsScreen._background != null && optionsScreen._background.color.a > 0.2f)
                {
                    bgColor = optionsScreen._background.color;
                }
            }
            catch { }

            var palette = _theme.Palette;

            // 1. Backdrop Overlay
            var backdrop = PvPUiFactory.CreateSolidRect(screenParent, "NineKingsPvP_NativeMenuScreen", bgColor, raycast: true);
            _screenRoot = backdrop.gameObject;
            PvPUiFactory.StretchFull(backdrop.rectTransform, 0, 0, 0, 0);
            // Drawn above the other siblings, including the main menu.
            _screenRoot.transform.SetAsLastSibling();

            // 2. Compact Width Center Window
            var window = PvPUiFactory.CreateFramedPanel(_screenRoot.transform, "PvPWindow",
                _theme.PanelFillSprite, _theme.PanelFrameSprite,
                palette.PanelBg, palette.PanelBorder, raycast: true);

            var windowRect = window.Rect;
            windowRect.anchorMin = new Vector2(0.5f, 0.5f);
            windowRect.anchorMax = new Vector2(0.5f, 0.5f);
            windowRect.pivot = new Vector2(0.5f, 0.5f);
            windowRect.anchoredPosition = Vector2.zero;
            // Width is fixed at 660; the height of 0 is replaced by the ContentSizeFitter below
            // with the preferred height of the stacked children.
            windowRect.sizeDelta = new Vector2(660f, 0f); // Dynamic height growth

            var rootVlg = window.Root.AddComponent<VerticalLayoutGroup>();
            rootVlg.padding = new RectOffset(5, 5, 5, 5);
            rootVlg.spacing = 0f;
            rootVlg.childAlignment = TextAnchor.UpperCenter;
            rootVlg.childControlWidth = true;
            rootVlg.childControlHeight = true;
            rootVlg.childForceExpandWidth = true;
            rootVlg.childForceExpandHeight = false;

            var fitter = window.Root.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // 3. Header Bar Match
            var headerBar = PvPUiFactory.CreateSolidRect(window.Root.transform, "HeaderBar", palette.HeaderBg, raycast: false);
            var headerLe = headerBar.gameObject.AddComponent<LayoutElement>();
            headerLe.minHeight = 56f;
            headerLe.preferredHeight = 56f;

            var headerHlg = headerBar.gameObject.AddComponent<HorizontalLayoutGroup>();
            headerHlg.padding = new RectOffset(18, 16, 8, 8);
            headerHlg.spacing = 8f;
            headerHlg.childAlignment = TextAnchor.MiddleLeft;
            headerHlg.childControlWidth = true;
            headerHlg.childControlHeight = true;
            headerHlg.childForceExpandWidth = false;
            headerHlg.childForceExpandHeight = false;

            var titleText = PvPUiFactory.CreateText(headerBar.transform, _theme, "Title", "1v1 PvP  v0.2.1",
                24, palette.TextGold, alignment: TextAlignmentOptions.MidlineLeft,
                bold: true, wordWrap: false, stretch: true);
            var titleLe = titleText.gameObject.AddComponent<LayoutElement>();
            titleLe.flexibleWidth = 1f;

            // Both badges carry placeholder text until the first Refresh sets their real text and
            // colors.
            _pingBadge = PvPUiFactory.CreateBadge(headerBar.transform, _theme, "PingBadge", "... ms", 13, minHeight: 26, fixedWidth: 64);
            _stateBadge = PvPUiFactory.CreateBadge(headerBar.transform, _theme, "StateBadge", "READY", 13, minHeight: 26, fixedWidth: 92);

            // 4. Body Content
            var body = PvPUiFactory.CreateVerticalStack(window.Root.transform, "Body", 10f,
                new RectOffset(16, 16, 12, 12), TextAnchor.UpperLeft,
                true, false);

            // Call order sets the vertical order: lobby card, settings card, then the Advanced
            // toggle and its card.
            BuildLobbyCard(body.transform);
            BuildSettingsCard(body.transform);
            BuildAdvancedDrawer(body.transform);

            // 5. Footer Bar Match
            var footer = PvPUiFactory.CreateSolidRect(window.Root.transform, "FooterBar", palette.HeaderBg, raycast: false);
            var footerLe = footer.gameObject.AddComponent<LayoutElement>();
            footerLe.minHeight = 60f;
            footerLe.preferredHeight = 60f;

            var footerHlg = footer.gameObject.AddComponent<HorizontalLayoutGroup>();
            footerHlg.padding = new RectOffset(16, 16, 10, 10);
            footerHlg.spacing = 10f;
            footerHlg.childAlignment = TextAnchor.MiddleLeft;
            footerHlg.childControlWidth = true;
            footerHlg.childControlHeight = true;
            footerHlg.childForceExpandWidth = false;
            footerHlg.childForceExpandHeight = false;

            PvPUiFactory.CreateButton(footer.transform, _theme, "BackBtn", "Back", PvPButtonVariant.Secondary,
                () => { PlayClickSfx(); CloseScreen(); }, 17, minHeight: 40, fixedWidth: 112);

            _footerHintText = PvPUiFactory.CreateText(footer.transform, _theme, "FooterHint", "Host or join a friend to play.",
                14, palette.TextSecondary, alignment: TextAlignmentOptions.Center, wordWrap: false, stretch: true);
            var hintLe = _footerHintText.gameObject.AddComponent<LayoutElement>();
            hintLe.flexibleWidth = 1f;

            // Refresh sets this button's interactable state, label and variant;
            // OnStartMatchClicked checks the same conditions again before acting.
            _startMatchBtn = PvPUiFactory.CreateButton(footer.transform, _theme, "StartMatchBtn", "Start 1v1", PvPButtonVariant.Ghost,
                OnStartMatchClicked, 18, minHeight: 40, fixedWidth: 186);

            // Hidden until OpenScreen; Refresh returns early while the root is inactive.
            _screenRoot.SetActive(false);
        }

        /// <summary>
        /// Builds the matchup line, reject banner, lobby-ID row, the no-lobby group with its
        /// friend-row pool, and the in-lobby group; Refresh shows one of the two groups based on
        /// whether a lobby ID is set.
        /// </summary>
        private void BuildLobbyCard(Transform parent)
        {
            var palette = _theme.Palette;
            var card = PvPUiFactory.CreateFramedPanel(parent, "LobbyCard", _theme.CardFillSprite, _theme.CardFrameSprite, palette.CardBg, palette.CardBorder);
            var vlg = card.Root.AddComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(14, 14, 10, 12);
            vlg.spacing = 8f;
            vlg.childAlignment = TextAnchor.UpperLeft;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;

            _matchupText = PvPUiFactory.CreateText(card.Root.transform, _theme, "MatchupText", "Waiting for Steam...", 17,
                palette.TextPrimary, TextAlignmentOptions.MidlineLeft, bold: true, wordWrap: false, stretch: true);

            // Banner for version mismatch
            _rejectBanner = PvPUiFactory.CreateFramedPanel(card.Root.transform, "VersionRejectBanner", _theme.BadgeFillSprite, _theme.BadgeFrameSprite, palette.DangerFill, palette.DangerBorder);
            var bannerHlg = _rejectBanner.Root.AddComponent<HorizontalLayoutGroup>();
            bannerHlg.padding = new RectOffset(10, 10, 6, 6);
            bannerHlg.childControlWidth = true;
            bannerHlg.childControlHeight = true;

            _rejectBannerText = PvPUiFactory.CreateText(_rejectBanner.Root.transform, _theme, "RejectText", "", 14, palette.TextPrimary, TextAlignmentOptions.MidlineLeft, bold: true, wordWrap: true, stretch: true);
            // Starts hidden; Refresh shows it only when there is a reject reason.
            _rejectBanner.Root.SetActive(false);

            // Lobby ID Row
            var lobbyRow = PvPUiFactory.CreateHorizontalRow(card.Root.transform, "LobbyCodeRow", 8f, null, TextAnchor.MiddleLeft, false);
            _lobbyCodeRow = lobbyRow.gameObject;
            _lobbyCodeText = PvPUiFactory.CreateText(lobbyRow.transform, _theme, "CodeText", "Lobby ID: ...", 14, palette.TextSecondary, alignment: TextAlignmentOptions.MidlineLeft, wordWrap: false, stretch: true);
            var codeLe = _lobbyCodeText.gameObject.AddComponent<LayoutElement>();
            codeLe.flexibleWidth = 1f;
            _copyCodeBtn = PvPUiFactory.CreateButton(lobbyRow.transform, _theme, "CopyBtn", "Copy ID", PvPButtonVariant.Secondary, () =>
            {
                PlayClickSfx();
                var code = SteamPvPManager.Instance.CurrentLobbyId;
                // A lobby ID of 0 means no lobby, the same test Refresh uses, so nothing is copied
                // in that case.
                if (code != 0)
                {
                    GUIUtility.systemCopyBuffer = code.ToString();
                    _copiedUntilTime = Time.unscaledTime + 1.8f;
                }
            }, 14, minHeight: 28, fixedWidth: 96);

            // No Lobby Group
            var noLobbyVlg = PvPUiFactory.CreateVerticalStack(card.Root.transform, "NoLobbyGroup", 6f, null, TextAnchor.UpperLeft, true, false);
            _noLobbyGroup = noLobbyVlg.gameObject;

            var actionRow = PvPUiFactory.CreateHorizontalRow(noLobbyVlg.transform, "ActionRow", 8f, null, TextAnchor.MiddleLeft);
            PvPUiFactory.CreateButton(actionRow.transform, _theme, "HostBtn", "Host Lobby", PvPButtonVariant.Gold, () =>
            {
                PlayClickSfx();
                // Hosting always requests a friends-only lobby; the resulting state change shows
                // up on the next Refresh.
                SteamPvPManager.Instance.HostLobby(friendsOnly: true);
            }, 16, minHeight: 38, fixedWidth: -1, stretch: true);

            PvPUiFactory.CreateButton(actionRow.transform, _theme, "JoinIdBtn", "Join by ID", PvPButtonVariant.Primary, () =>
            {
                PlayClickSfx();
                OnJoinClipboard();
            }, 16, minHeight: 38, fixedWidth: -1, stretch: true);

            PvPUiFactory.CreateButton(actionRow.transform, _theme, "FindFriendsBtn", "Find Friends", PvPButtonVariant.Secondary, () =>
            {
                PlayClickSfx();
                SteamPvPManager.Instance.RefreshFriendLobbies();
            }, 16, minHeight: 38, fixedWidth: -1, stretch: true);

            _clipboardErrorText = PvPUiFactory.CreateText(noLobbyVlg.transform, _theme, "ClipboardHint", "Copy a friend's Lobby ID first, then click Join by ID.",
                13, palette.WarningBorder, alignment: TextAlignmentOptions.MidlineLeft, wordWrap: false, stretch: false);
            _clipboardErrorText.gameObject.SetActive(false);

            var friendsVlg = PvPUiFactory.CreateVerticalStack(noLobbyVlg.transform, "FriendsList", 5f, null, TextAnchor.UpperLeft, true, false);
            _friendsListRoot = friendsVlg.gameObject;

            // Pre-builds MaxFriendRows hidden rows; Refresh fills and shows as many as there are
            // friend lobbies, up to the pool size.
            for (int i = 0; i < MaxFriendRows; i++)
            {
                var row = PvPUiFactory.CreateHorizontalRow(friendsVlg.transform, $"Friend_{i}", 8f, null, TextAnchor.MiddleLeft, false);
                var nameTxt = PvPUiFactory.CreateText(row.transform, _theme, "Name", "", 15, palette.TextSecondary, alignment: TextAlignmentOptions.MidlineLeft, wordWrap: false, stretch: true);
                var nameLe = nameTxt.gameObject.AddComponent<LayoutElement>();
                nameLe.flexibleWidth = 1f;

                // A C# for loop shares one variable across iterations, so each Join closure needs
                // its own copy of the index or every button would see the final value.
                int captured = i;
                PvPUiFactory.CreateButton(row.transform, _theme, "JoinBtn", "Join", PvPButtonVariant.Success, () =>
                {
                    PlayClickSfx();
                    // LobbyId is written only by Refresh; it stays 0 until then, and a 0 ID is
                    // never joined.
                    if (captured >= 0 && captured < _friendRows.Count)
                    {
                        var lobbyId = _friendRows[captured].LobbyId;
                        if (lobbyId != 0) SteamPvPManager.Instance.JoinLobby(lobbyId);
                    }
                }, 14, minHeight: 28, fixedWidth: 82);

                row.gameObject.SetActive(false);
                // LobbyId is left at its default 0 until Refresh assigns a friend lobby to this
                // row.
                _friendRows.Add(new FriendRow { Root = row.gameObject, NameText = nameTxt });
            }

            // In Lobby Group
            var inLobbyHlg = PvPUiFactory.CreateHorizontalRow(card.Root.transform, "InLobbyGroup", 8f, null, TextAnchor.MiddleLeft);
            _inLobbyGroup = inLobbyHlg.gameObject;

            PvPUiFactory.CreateButton(inLobbyHlg.transform, _theme, "InviteBtn", "Invite Friend", PvPButtonVariant.Gold, () =>
            {
                PlayClickSfx();
                SteamPvPManager.Instance.OpenInviteOverlay();
            }, 16, minHeight: 38, fixedWidth: -1, stretch: true);

            PvPUiFactory.CreateButton(inLobbyHlg.transform, _theme, "LeaveBtn", "Leave Lobby", PvPButtonVariant.Danger, () =>
            {
                PlayClickSfx();
                SteamPvPManager.Instance.LeaveLobby();
            }, 16, minHeight: 38, fixedWidth: -1, stretch: true);
        }

        /// <summary>
        /// Builds both the host's editable option buttons and a read-only summary for guests;
        /// Refresh shows exactly one of the two.
        /// </summary>
        private void BuildSettingsCard(Transform parent)
        {
            var palette = _theme.Palette;
            var card = PvPUiFactory.CreateFramedPanel(parent, "SettingsCard", _theme.CardFillSprite, _theme.CardFrameSprite, palette.CardBg, palette.CardBorder);
            var vlg = card.Root.AddComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(14, 14, 10, 12);
            vlg.spacing = 8f;
            vlg.childAlignment = TextAnchor.UpperLeft;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;

            // Header row inside SettingsCard
            var header = PvPUiFactory.CreateHorizontalRow(card.Root.transform, "SettingsHdr", 6f, null, TextAnchor.MiddleLeft, false);
            var hdrTxt = PvPUiFactory.CreateText(header.transform, _theme, "Title", "MATCH SETTINGS", 15, palette.TextGold, alignment: TextAlignmentOptions.MidlineLeft, bold: true, wordWrap: false, stretch: true);
            var hdrLe = hdrTxt.gameObject.AddComponent<LayoutElement>();
            hdrLe.flexibleWidth = 1f;

            _heartsBadge = PvPUiFactory.CreateBadge(header.transform, _theme, "HeartsBadge", "5 Hearts", 12, minHeight: 22, fixedWidth: 68);
            _roleBadge = PvPUiFactory.CreateBadge(header.transform, _theme, "RoleBadge", "HOST", 12, minHeight: 22, fixedWidth: 58);

            // Host Options Grid
            var hostGrid = PvPUiFactory.CreateVerticalStack(card.Root.transform, "HostSettingsGrid", 7f, null, TextAnchor.UpperLeft, true, false);
            _hostSettingsGrid = hostGrid.gameObject;

            var row1 = PvPUiFactory.CreateHorizontalRow(hostGrid.transform, "Row1", 8f, null, TextAnchor.MiddleLeft);
            _formatBtn = PvPUiFactory.CreateButton(row1.transform, _theme, "FormatBtn", "Clash: Every 3 Years", PvPButtonVariant.Primary, () =>
            {
                PlayClickSfx();
                PvPMatchController.Instance.CycleGameMode();
            }, 15, 34, -1, stretch: true);

            _diffBtn = PvPUiFactory.CreateButton(row1.transform, _theme, "DiffBtn", "Difficulty: Knight", PvPButtonVariant.Primary, () =>
            {
                PlayClickSfx();
                PvPMatchController.Instance.CyclePvEDifficulty();
            }, 15, 34, -1, stretch: true);

            var row2 = PvPUiFactory.CreateHorizontalRow(hostGrid.transform, "Row2", 8f, null, TextAnchor.MiddleLeft);
            _tieBtn = PvPUiFactory.CreateButton(row2.transform, _theme, "TieBtn", "Tiebreaker: Draw", PvPButtonVariant.Secondary, () =>
            {
                PlayClickSfx();
                PvPMatchController.Instance.ToggleTieBreaker();
            }, 15, 34, -1, stretch: true);

            _seedBtn = PvPUiFactory.CreateButton(row2.transform, _theme, "SeedBtn", "Shop Seed: Random", PvPButtonVariant.Secondary, () =>
            {
                PlayClickSfx();
                PvPMatchController.Instance.ToggleSharedSeed();
            }, 15, 34, -1, stretch: true);

            // Only shown by Refresh while a shared seed is in use, since rerolling means nothing
            // for a random seed.
            _newSeedBtn = PvPUiFactory.CreateButton(row2.transform, _theme, "NewSeedBtn", "New", PvPButtonVariant.Secondary, () =>
            {
                PlayClickSfx();
                PvPMatchController.Instance.RerollSharedSeed();
            }, 14, 34, 64, stretch: false);

            // Guest / Read only summary view
            var summaryBox = PvPUiFactory.CreateFramedPanel(card.Root.transform, "GuestSummary", _theme.CardFillSprite, _theme.BadgeFrameSprite, palette.InsetBg, palette.Divider);
            _guestSettingsBox = summaryBox.Root;
            var summaryVlg = summaryBox.Root.AddComponent<VerticalLayoutGroup>();
            summaryVlg.padding = new RectOffset(10, 10, 8, 8);
            summaryVlg.childControlWidth = true;
            summaryVlg.childControlHeight = true;

            _guestSettingsText = PvPUiFactory.CreateText(summaryBox.Root.transform, _theme, "SummaryText", "", 15, palette.TextSecondary, TextAlignmentOptions.Center, wordWrap: true, stretch: false);

            // Parented to the card rather than the host grid, so both host and guest can change
            // the clash speed.
            _clashSpeedBtn = PvPUiFactory.CreateButton(card.Root.transform, _theme, "ClashSpeedBtn", "Clash Speed: Auto 1x", PvPButtonVariant.Ghost, () =>
            {
                PlayClickSfx();
                PvPMatchController.Instance.CycleClashAutoSpeedMode();
            }, 14, minHeight: 30, fixedWidth: -1, stretch: true);
        }

        /// <summary>
        /// Builds a collapsible drawer holding the PvP-armed toggle, a ping test and a connection
        /// log; the drawer starts collapsed.
        /// </summary>
        private void BuildAdvancedDrawer(Transform parent)
        {
            var palette = _theme.Palette;
            _advToggleBtn = PvPUiFactory.CreateButton(parent, _theme, "AdvToggleBtn", "> Advanced", PvPButtonVariant.Ghost, () =>
            {
                PlayClickSfx();
                // Flips the drawer and swaps the label prefix, ">" for collapsed and "v" for
                // expanded; contents are updated by the next Refresh.
                _advancedExpanded = !_advancedExpanded;
                _advCard.Root.SetActive(_advancedExpanded);
                _advToggleBtn.SetText(_advancedExpanded ? "v Advanced" : "> Advanced");
            }, 13, minHeight: 26, fixedWidth: -1, stretch: true);

            _advCard = PvPUiFactory.CreateFramedPanel(parent, "AdvancedCard", _theme.CardFillSprite, _theme.CardFrameSprite, palette.CardBg, palette.CardBorder, false);
            var advVlg = _advCard.Root.AddComponent<VerticalLayoutGroup>();
            advVlg.padding = new RectOffset(12, 12, 8, 10);
            advVlg.spacing = 6f;
            advVlg.childAlignment = TextAnchor.UpperLeft;
            advVlg.childControlWidth = true;
            advVlg.childControlHeight = true;
            advVlg.childForceExpandWidth = true;
            advVlg.childForceExpandHeight = false;

            // Top Row of Advanced
            var topRow = PvPUiFactory.CreateHorizontalRow(_advCard.Root.transform, "TopAdvRow", 6f, null, TextAnchor.MiddleLeft);
            _pvpActiveToggleBtn = PvPUiFactory.CreateButton(topRow.transform, _theme, "PvPActiveBtn", "1v1 Enabled: ON", PvPButtonVariant.Success, () =>
            {
                PlayClickSfx();
                var ctrl = PvPMatchController.Instance;
                // Inverts the controller's armed state; Refresh shows this button only to the host
                // and recolors it to match.
                ctrl.SetPvPModeArmed(!ctrl.IsPvPModeArmed);
            }, 13, minHeight: 28, fixedWidth: -1, stretch: true);

            // P2P connection tests
            var p2pRow = PvPUiFactory.CreateHorizontalRow(_advCard.Root.transform, "P2PTests", 6f, null, TextAnchor.MiddleLeft);
            _p2pTestRow = p2pRow.gameObject;
            PvPUiFactory.CreateButton(p2pRow.transform, _theme, "PingBtn", "Ping Opponent", PvPButtonVariant.Secondary, () =>
            {
                PlayClickSfx();
                SteamPvPManager.Instance.SendPing();
            }, 13, minHeight: 28, fixedWidth: -1, stretch: true);

            // Connection Log Box
            var logInset = PvPUiFactory.CreateFramedPanel(_advCard.Root.transform, "LogInset", _theme.CardFillSprite, _theme.BadgeFrameSprite, palette.InsetBg, palette.Divider);
            var logInsetVlg = logInset.Root.AddComponent<VerticalLayoutGroup>();
            logInsetVlg.padding = new RectOffset(8, 8, 6, 6);
            logInsetVlg.childControlWidth = true;
            logInsetVlg.childControlHeight = true;
            var logLe = logInset.Root.AddComponent<LayoutElement>();
            // Keeps the log box at least 96 units tall so the drawer does not jump as entries
            // arrive.
            logLe.minHeight = 96;

            _logText = PvPUiFactory.CreateText(logInset.Root.transform, _theme, "LogText", "No events yet.", 13, palette.TextSecondary, alignment: TextAlignmentOptions.TopLeft, wordWrap: true, stretch: false);

            // Collapsed at build time, matching _advancedExpanded being reset to false.
            _advCard.Root.SetActive(false);
        }

        // --- PUBLIC METHODS ---

        public void OpenScreen()
        {
            // Does nothing until AttachToMainMenu has built the screen.
            if (_screenRoot == null) return;
            try
            {
                if (_mainMenu?._mainMenuPanel != null)
                {
                    // Hiding the native panel is best effort; a failure still lets the PvP screen
                    // open.
                    _mainMenu._mainMenuPanel.HidePanel();
                }
            }
            catch { }

            _isOpen = true;
            _screenRoot.SetActive(true);
            // Re-raised in case other siblings were added after the build, so the screen stays on
            // top.
            _screenRoot.transform.SetAsLastSibling();
            // Filled at once so the first visible frame shows live state instead of the build-time
            // placeholders.
            Refresh();
        }

        public void CloseScreen()
        {
            // Hides the screen and brings back the native panel; also used as the fallback when a
            // match cannot be launched.
            _isOpen = false;
            if (_screenRoot != null) _screenRoot.SetActive(false);
            try
            {
                if (_mainMenu?._mainMenuPanel != null)
                {
                    _mainMenu._mainMenuPanel.ShowPanel();
                }
            }
            catch { }
        }

        /// <summary>
        /// Must be called every frame by the owner; it returns at once unless the screen is open
        /// and active.
        /// </summary>
        public void Update()
        {
            if (!_isOpen || _screenRoot == null || !_screenRoot.activeInHierarchy) return;

            try
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                // Escape closes the screen and skips the Refresh for that frame; input errors are
                // swallowed so Refresh still runs.
                if (kb != null && kb.escapeKey != null && kb.escapeKey.wasPressedThisFrame)
                {
                    PlayClickSfx();
                    CloseScreen();
                    return;
                }
            }
            catch { }

            Refresh();
        }

        /// <summary>
        /// Polls all three sources and rewrites only what differs, using activeSelf checks and
        /// SetTextIfChanged to avoid redundant work.
        /// </summary>
        private void Refresh()
        {
            // activeSelf rather than activeInHierarchy, so a Refresh still runs if only a parent
            // is hidden.
            if (_screenRoot == null || !_screenRoot.activeSelf) return;

            var steam = SteamPvPManager.Instance;
            var ctrl = PvPMatchController.Instance;
            var transport = PvPTransportHost.Active;
            var palette = _theme.Palette;

            // Start is offered only when the transport is connected and the version is verified;
            // an overridden transport counts as verified.
            bool isP2PConnected = transport.State == PvPConnectionState.Connected;
            bool versionVerified = PvPTransportHost.IsOverridden || steam.IsVersionVerified;
            // A non-zero lobby ID is the single test for "in a lobby" used throughout this method.
            bool inLobby = steam.CurrentLobbyId != 0;

            // 1. Top Header Badges
            switch (steam.State)
            {
                // The Steam lobby state decides the badge; only the default case falls back to the
                // transport's own state.
                case PvPConnectionState.Connected:
                    if (steam.IsVersionVerified)
                        _stateBadge.Set("CONNECTED", palette.SuccessFill, palette.SuccessBorder, palette.TextPrimary);
                    else
                        _stateBadge.Set("VERIFYING", palette.WarningFill, palette.WarningBorder, palette.TextPrimary);
                    break;
                case PvPConnectionState.CreatingLobby:
                case PvPConnectionState.JoiningLobby:
                    _stateBadge.Set("JOINING...", palette.WarningFill, palette.WarningBorder, palette.TextPrimary);
                    break;
                case PvPConnectionState.InLobbyWaitingForOpponent:
                    _stateBadge.Set("IN LOBBY", palette.WarningFill, palette.WarningBorder, palette.TextPrimary);
                    break;
                default:
                    if (isP2PConnected)
                        _stateBadge.Set("CONNECTED", palette.InfoFill, palette.InfoBorder, palette.TextPrimary);
                    else
                        _stateBadge.Set("READY", palette.InsetBg, palette.CardBorder, palette.TextMuted);
                    break;
            }

            _pingBadge.SetVisible(isP2PConnected);
            if (isP2PConnected)
            {
                // Ping colors: a negative value means no reading yet, e.g. 45 ms is green, 120 ms
                // yellow and 250 ms red.
                int ping = transport.LastPingMs;
                if (ping < 0) _pingBadge.Set("... ms", palette.InsetBg, palette.CardBorder, palette.TextMuted);
                else if (ping < 90) _pingBadge.Set($"{ping} ms", palette.SuccessFill, palette.SuccessBorder, palette.TextPrimary);
                else if (ping < 180) _pingBadge.Set($"{ping} ms", palette.WarningFill, palette.WarningBorder, palette.TextPrimary);
                else _pingBadge.Set($"{ping} ms", palette.DangerFill, palette.DangerBorder, palette.TextPrimary);
            }

            // 2. Matchup / Player Line
            string localName = steam.LocalSteamId != 0 ? steam.LocalName : "You";
            // Shows "You vs Opponent" only when connected and the opponent has a name; otherwise
            // the local player, or "Connecting to Steam..." if no Steam ID yet.
            string matchupText = isP2PConnected && !string.IsNullOrEmpty(transport.OpponentName)
                ? localName + "   vs   " + transport.OpponentName
                : steam.LocalSteamId != 0 ? "Player: " + localName : "Connecting to Steam...";
            
            PvPUiFactory.SetTextIfChanged(_matchupText, matchupText);

            // 3. Version Reject Banner
            bool hasReject = !string.IsNullOrEmpty(steam.LastRejectReason);
            // Same pattern as below: SetActive is only called when the state actually changes.
            if (_rejectBanner.Root.activeSelf != hasReject) _rejectBanner.Root.SetActive(hasReject);
            if (hasReject)
            {
                PvPUiFactory.SetTextIfChanged(_rejectBannerText, steam.LastRejectReason);
            }

            // 4. Lobby Card
            if (_lobbyCodeRow.activeSelf != inLobby) _lobbyCodeRow.SetActive(inLobby);
            if (inLobby)
            {
                PvPUiFactory.SetTextIfChanged(_lobbyCodeText, $"Lobby ID: {steam.CurrentLobbyId}");
                // Shows "Copied!" until 1.8 seconds after the copy button last succeeded.
                _copyCodeBtn.SetText(Time.unscaledTime < _copiedUntilTime ? "Copied!" : "Copy ID");
            }

            if (_noLobbyGroup.activeSelf != !inLobby) _noLobbyGroup.SetActive(!inLobby);
            if (_inLobbyGroup.activeSelf != inLobby) _inLobbyGroup.SetActive(inLobby);

            if (!inLobby)
            {
                // Only shown while not in a lobby, because the hint sits inside the no-lobby
                // group.
                bool isClipboardErr = Time.unscaledTime < _clipboardErrorUntil;
                if (_clipboardErrorText.gameObject.activeSelf != isClipboardErr) _clipboardErrorText.gameObject.SetActive(isClipboardErr);

                var lobbies = steam.FriendLobbies;
                // E.g. 6 friend lobbies fill rows 0 to 3, while 2 lobbies fill rows 0 and 1 and
                // hide rows 2 and 3; with none the whole list is hidden.
                int visibleCount = Math.Min(lobbies.Count, MaxFriendRows);

                if (_friendsListRoot.activeSelf != visibleCount > 0)
                    _friendsListRoot.SetActive(visibleCount > 0);

                for (int i = 0; i < _friendRows.Count; i++)
                {
                    var row = _friendRows[i];
                    if (row.Root == null) continue;

                    bool shouldShow = i < visibleCount;
                    if (row.Root.activeSelf != shouldShow) row.Root.SetActive(shouldShow);
                    if (shouldShow)
                    {
                        var lobby = lobbies[i];
                        // Stored for the row's Join button; hidden rows keep their old ID, but
                        // their buttons are hidden with them.
                        row.LobbyId = lobby.LobbyId;
                        string label = lobby.FriendName;
                        // Flags a lobby whose reported version differs from the string used here
                        // and in the title; an empty version is treated as unknown and not
                        // flagged.
                        if (!string.IsNullOrEmpty(lobby.ModVersion) && lobby.ModVersion != "0.2.1")
                            label = lobby.FriendName + $"  (v{lobby.ModVersion} - mismatch)";
                        PvPUiFactory.SetTextIfChanged(row.NameText, label);
                    }
                }
            }

            // 5. Settings Card
            bool showHostBtns = isP2PConnected ? transport.IsHost : (!inLobby || steam.IsHost);

            // showHostBtns follows the transport's role once peers are connected, and before that
            // the Steam lobby role, counting a player with no lobby as host.
            _heartsBadge.Set($"{ctrl.Rules.StartingHearts} Hearts", palette.DangerFill, palette.DangerBorder, palette.TextPrimary);
            _roleBadge.Set(showHostBtns ? "HOST" : "GUEST",
                showHostBtns ? palette.BtnGoldFill : palette.InfoFill,
                showHostBtns ? palette.BtnGoldBorder : palette.InfoBorder, palette.TextPrimary);

            if (_hostSettingsGrid.activeSelf != showHostBtns) _hostSettingsGrid.SetActive(showHostBtns);
            if (_guestSettingsBox.activeSelf != !showHostBtns) _guestSettingsBox.SetActive(!showHostBtns);

            // The every-year mode is named directly; other modes show the effective interval, e.g.
            // "Every 3 Years".
            string clashIntervalStr = ctrl.Rules.Mode == PvPGameMode.EveryYearDuel
                ? "Every Year" : $"Every {ctrl.Rules.EffectiveClashInterval} Years";
            string diffStr = ctrl.GetSyncedDifficultyDisplayName();
            string tieStr = ctrl.Rules.TieBreaker == PvPTieBreakerMode.DrawOnDoubleWin ? "Draw" : "Faster Wins";
            // A shared seed shows its last four decimal digits zero-padded, e.g. 1234567 gives
            // "4567" and 42 gives "0042".
            string seedStr = ctrl.Rules.UseSharedSeed ? $"Shared ({ctrl.SharedSeed % 10000:D4})" : "Random";

            if (showHostBtns)
            {
                _formatBtn.SetText($"Clash: {clashIntervalStr}");
                _diffBtn.SetText($"Difficulty: {diffStr}");
                _tieBtn.SetText($"Tiebreaker: {tieStr}");
                _seedBtn.SetText($"Shop Seed: {seedStr}");
                _newSeedBtn.SetVisible(ctrl.Rules.UseSharedSeed);
            }
            else
            {
                PvPUiFactory.SetTextIfChanged(_guestSettingsText,
                    $"Clash: {clashIntervalStr}  |  Difficulty: {diffStr}\n" +
                    $"Tiebreaker: {tieStr}  |  Shop Seed: {seedStr}");
            }

            // Any mode other than the two auto speeds is labelled "Manual".
            string speedStr = ctrl.ClashAutoSpeedMode switch
            {
                ClashAutoSpeedMode.Normal1x => "Auto 1x",
                ClashAutoSpeedMode.Fast2x => "Auto 2x",
                _ => "Manual"
            };
            _clashSpeedBtn.SetText("Clash Speed: " + speedStr);

            // Ready button status logic
            bool canStart = isP2PConnected && versionVerified;
            // Button may be missing on the wrapper, in which case only label and variant change.
            if (_startMatchBtn.Button != null) _startMatchBtn.Button.interactable = canStart;

            // Footer states in priority order: ready to start, connected but verifying, in a lobby
            // and waiting, or no lobby at all.
            if (canStart)
            {
                _startMatchBtn.SetText("Start 1v1");
                // ApplyVariant is called only on a change of variant, so the style is not
                // reapplied every frame.
                if (_startMatchBtn.Variant != PvPButtonVariant.Success)
                    _startMatchBtn.ApplyVariant(_theme, PvPButtonVariant.Success);
                PvPUiFactory.SetTextIfChanged(_footerHintText, "Ready! Pick your King to begin.");
            }
            else if (isP2PConnected && !versionVerified)
            {
                _startMatchBtn.SetText("Verifying...");
                if (_startMatchBtn.Variant != PvPButtonVariant.Ghost)
                    _startMatchBtn.ApplyVariant(_theme, PvPButtonVariant.Ghost);
                PvPUiFactory.SetTextIfChanged(_footerHintText, "Verifying mod version with opponent...");
            }
            else if (inLobby)
            {
                _startMatchBtn.SetText("Waiting...");
                if (_startMatchBtn.Variant != PvPButtonVariant.Ghost)
                    _startMatchBtn.ApplyVariant(_theme, PvPButtonVariant.Ghost);
                PvPUiFactory.SetTextIfChanged(_footerHintText, "Invite a friend or share your Lobby ID.");
            }
            else
            {
                _startMatchBtn.SetText("Start 1v1");
                if (_startMatchBtn.Variant != PvPButtonVariant.Ghost)
                    _startMatchBtn.ApplyVariant(_theme, PvPButtonVariant.Ghost);
                PvPUiFactory.SetTextIfChanged(_footerHintText, "Host or join a friend to play.");
            }

            // 6. Advanced Drawer items
            if (_advancedExpanded)
            {
                // Only the host can arm or disarm PvP mode, so the guest never sees the toggle.
                _pvpActiveToggleBtn.SetVisible(showHostBtns);
                if (showHostBtns)
                {
                    _pvpActiveToggleBtn.SetText(ctrl.IsPvPModeArmed ? "1v1 Enabled: ON" : "1v1 Enabled: OFF");
                    var activeVariant = ctrl.IsPvPModeArmed ? PvPButtonVariant.Success : PvPButtonVariant.DangerSoft;
                    if (_pvpActiveToggleBtn.Variant != activeVariant) _pvpActiveToggleBtn.ApplyVariant(_theme, activeVariant);
                }

                // The ping test is offered only when the Steam lobby state is Connected.
                bool showPingTest = steam.State == PvPConnectionState.Connected;
                if (_p2pTestRow.activeSelf != showPingTest) _p2pTestRow.SetActive(showPingTest);

                var recentLogs = steam.RecentLogs;
                string tailLog = recentLogs.Count > 0 ? recentLogs[recentLogs.Count - 1] : string.Empty;
                // Comparing the newest entry as well as the count also catches a list that stays
                // the same length while old entries are dropped and new ones added.
                if (recentLogs.Count != _lastLogCount || tailLog != _lastLogTail)
                {
                    _lastLogCount = recentLogs.Count;
                    _lastLogTail = tailLog;
                    if (recentLogs.Count == 0) PvPUiFactory.SetTextIfChanged(_logText, "No events yet.");
                    else
                    {
                        var sb = new StringBuilder();
                        // E.g. 10 entries render indices 4 to 9; 3 entries render all three.
                        int start = Math.Max(0, recentLogs.Count - MaxLogLines);
                        for (int i = start; i < recentLogs.Count; i++)
                        {
                            if (i > start) sb.Append('\n');
                            // Each entry passes through the theme's SanitizeText before it reaches
                            // the text component.
                            sb.Append(PvPUiTheme.SanitizeText(recentLogs[i]));
                        }
                        PvPUiFactory.SetTextIfChanged(_logText, sb.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Repeats Refresh's start conditions, since a click can land on a stale frame; on failure
        /// it returns silently.
        /// </summary>
        private void OnStartMatchClicked()
        {
            var ctrl = PvPMatchController.Instance;

            if (PvPTransportHost.Active.State != PvPConnectionState.Connected)
            {
                return;
            }
            if (!PvPTransportHost.IsOverridden && !SteamPvPManager.Instance.IsVersionVerified)
            {
                return;
            }

            // A host who disarmed PvP mode is re-armed automatically; a guest's armed state is
            // left unchanged.
            if (!ctrl.IsPvPModeArmed && PvPTransportHost.Active.IsHost)
            {
                ctrl.SetPvPModeArmed(true);
            }

            PlayStartSfx();
            _isOpen = false;
            // The screen is hidden without ShowPanel, because OnStartBtn moves the game on into
            // king selection.
            if (_screenRoot != null) _screenRoot.SetActive(false);

            try
            {
                if (_mainMenu != null)
                {
                    Plugin.Log?.LogInfo("[PvPUI] Launching directly into King Selection from Native 1v1 PvP Screen...");
                    // Uses the game's own Start handler, so a PvP match starts through the normal
                    // run flow.
                    _mainMenu.OnStartBtn();
                    return;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[PvPUI] Direct OnStartBtn transition failed ({ex.Message}); showing MainMenuPanel.");
            }

            // Reached only when there is no main menu or OnStartBtn threw; restores the native
            // panel so the player is not left without a menu.
            CloseScreen();
        }

        /// <summary>
        /// Joins the lobby whose ID is in the system clipboard, or arms the error hint when it
        /// holds no usable ID.
        /// </summary>
        private void OnJoinClipboard()
        {
            var clip = (GUIUtility.systemCopyBuffer ?? string.Empty).Trim();
            // Whitespace is trimmed first: "  1234 " joins lobby 1234, while "", "abc", "0" or a
            // negative number fail and show the hint.
            if (ulong.TryParse(clip, out var code) && code != 0)
            {
                _clipboardErrorUntil = 0f;
                SteamPvPManager.Instance.JoinLobby(code);
            }
            else
            {
                // The hint stays up for 3.5 seconds, and only while not in a lobby.
                _clipboardErrorUntil = Time.unscaledTime + 3.5f;
                Plugin.Log?.LogWarning($"[PvP] Clipboard does not contain a valid Lobby ID: '{clip}'");
            }
        }

        /// <summary>
        /// DestroyImmediate removes the components now rather than at frame end, so they are gone
        /// before the caller sets the new label text.
        /// </summary>
        private static void StripLocalization(GameObject go)
        {
            try
            {
                var locs = go.GetComponentsInChildren<Localize>(true);
                if (locs != null)
                {
                    for (int i = 0; i < locs.Length; i++)
                    {
                        if (locs[i] != null) UnityEngine.Object.DestroyImmediate(locs[i]);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Plays the menu's own click clip through the game's UI audio channel; a missing clip or
        /// an audio error is ignored.
        /// </summary>
        private void PlayClickSfx()
        {
            try { if (_nativeClickSfx != null) global::Core.Audio.Play(global::Core.Audio.UI(_nativeClickSfx)); } catch { }
        }

        /// <summary>
        /// Prefers the menu's play-button clip and falls back to the click sound when that clip is
        /// missing.
        /// </summary>
        private void PlayStartSfx()
        {
            try
            {
                if (_nativeStartSfx != null) global::Core.Audio.Play(global::Core.Audio.UI(_nativeStartSfx));
                else PlayClickSfx();
            }
            catch { }
        }

        /// <summary>
        /// One pooled friend-lobby row: its root for show and hide, its name label, and the lobby
        /// its Join button will enter.
        /// </summary>
        private sealed class FriendRow
        {
            public GameObject Root;
            public TextMeshProUGUI NameText;
            /// <summary>
            /// Written by Refresh for visible rows; 0 means no lobby assigned, and Join ignores it.
            /// </summary>
            public ulong LobbyId;
        }
    }
}
