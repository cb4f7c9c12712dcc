/*
 * Builds and updates a small side panel for a 1v1 session on a Unity canvas. The constructor
 * builds the whole hierarchy once through PvPUiFactory and keeps references only to the pieces
 * that change later. Each Refresh call takes the wanted visibility and reads
 * SteamPvPManager.Instance, PvPMatchController.Instance and PvPTransportHost.Active to update the
 * ping badge, the matchup line, the rules summary, the speed label and the leave button. The
 * advanced card's click handler flips _advancedExpanded, and Refresh updates the test row and
 * event log only while that flag is set. Cached last-seen values stop the panel's active state and
 * the log text from being rewritten when nothing has changed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using _9_Kings_Mod.Gameplay;
using _9_Kings_Mod.Networking;

namespace _9_Kings_Mod.UI
{
    // ===================================================================
    //  PvPLobbyPanel - the quick-drawer that sits beside the board while
    //  a 1v1 is connecting / playing. Hosts the match card, friendly
    //  actions, a ping badge and a collapsible advanced-tools section.
    // ===================================================================
    internal sealed class PvPLobbyPanel
    {
        /// <summary>
        /// Only the newest entries are shown. With 10 log entries, Refresh starts at index 10 - 6 =
        /// 4 and shows entries 4 to 9.
        /// </summary>
        private const int MaxLogLines = 6;

        /// <summary>
        /// Supplies the palette and sprites used while building, and again in Refresh to color the
        /// ping badge by latency.
        /// </summary>
        private readonly PvPUiTheme _theme;

        private PvPPanelFrame _panelFrame;
        private TextMeshProUGUI _matchupText;
        private PvPBadge _pingBadge;
        private TextMeshProUGUI _rulesSummaryText;
        private PvPButton _clashSpeedBtn;
        private PvPButton _leaveBtn;
        private PvPButton _advToggleBtn;
        private PvPPanelFrame _advCard;
        private GameObject _p2pTestRow;
        private TextMeshProUGUI _logText;

        /// <summary>
        /// Starts false to match the advanced card being deactivated at the end of the build. Only
        /// the advanced toggle button changes it.
        /// </summary>
        private bool _advancedExpanded;

        // Render-gating: only rebuild the log string when the log tail/count changes.
        private string _lastLogTail;
        /// <summary>
        /// Starts at -1 so the first expanded Refresh always sees a count change and writes the log
        /// text, even when there are zero entries.
        /// </summary>
        private int _lastLogCount = -1;
        /// <summary>
        /// Starts true, so a first Refresh(true) makes no SetActive call and a first Refresh(false)
        /// hides the panel.
        /// </summary>
        private bool _lastVisible = true;

        /// <summary>
        /// onToggleVisible is only wired to the Hide button. The panel shows or hides itself only
        /// according to the flag passed to Refresh.
        /// </summary>
        public PvPLobbyPanel(Transform canvasRoot, PvPUiTheme theme, Action onToggleVisible)
        {
            _theme = theme;
            BuildQuickDrawer(canvasRoot, onToggleVisible);
        }

        private void BuildQuickDrawer(Transform canvasRoot, Action onToggleVisible)
        {
            PvPUiPalette p = _theme.Palette;

            _panelFrame = PvPUiFactory.CreateFramedPanel(canvasRoot, "PvPInMatchPanel",
                _theme.PanelFillSprite, _theme.PanelFrameSprite, p.PanelBg, p.PanelBorder,
                includeFrameBorder: true);

            RectTransform pr = _panelFrame.Rect;
            // Anchor and pivot both sit at the top-left corner, so the anchored position puts the
            // panel 248 units right of and 58 units below the canvas's top-left.
            pr.anchorMin = new Vector2(0f, 1f);
            pr.anchorMax = new Vector2(0f, 1f);
            pr.pivot = new Vector2(0f, 1f);
            pr.anchoredPosition = new Vector2(248f, -58f);
            // Width is fixed at 380. The height of 0 is replaced by the ContentSizeFitter below.
            pr.sizeDelta = new Vector2(380f, 0f);

            // Children are forced to the full inner width, which is 380 - 5 - 5 = 370 for the
            // header and body.
            VerticalLayoutGroup mainLayout = _panelFrame.Root.AddComponent<VerticalLayoutGroup>();
            mainLayout.padding = new RectOffset(5, 5, 5, 10);
            mainLayout.spacing = 8f;
            mainLayout.childAlignment = TextAnchor.UpperCenter;
            mainLayout.childControlWidth = true;
            mainLayout.childControlHeight = true;
            mainLayout.childForceExpandWidth = true;
            mainLayout.childForceExpandHeight = false;

            ContentSizeFitter fitter = _panelFrame.Root.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // The preferred vertical size makes the panel's height follow its content, so it grows
            // and shrinks when the advanced card is shown or hidden.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // ---------------- Quick drawer header ----------------
            Image header = PvPUiFactory.CreateSolidRect(_panelFrame.Root.transform, "HeaderBar", p.HeaderBg, false);
            LayoutElement headerLe = header.gameObject.AddComponent<LayoutElement>();
            headerLe.minHeight = 40f;
            headerLe.preferredHeight = 40f;

            HorizontalLayoutGroup headerLayout = header.gameObject.AddComponent<HorizontalLayoutGroup>();
            headerLayout.padding = new RectOffset(12, 8, 5, 5);
            headerLayout.spacing = 6f;
            headerLayout.childAlignment = TextAnchor.MiddleLeft;
            headerLayout.childControlWidth = true;
            headerLayout.childControlHeight = true;
            headerLayout.childForceExpandWidth = false;
            headerLayout.childForceExpandHeight = false;

            TextMeshProUGUI title = PvPUiFactory.CreateText(header.transform, _theme, "Title", "1v1 PvP",
                18f, p.TextGold, TextAlignmentOptions.Left, true, false, true);
            // A flexible width of 1 lets the title take the header's leftover width, which pushes
            // the ping badge and Hide button to the right edge.
            title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            // Starts with the "... ms" placeholder. Refresh hides the badge whenever the transport
            // is not Connected.
            _pingBadge = PvPUiFactory.CreateBadge(header.transform, _theme, "PingBadge", "... ms", 12f, 22f, 56f);
            PvPUiFactory.CreateButton(header.transform, _theme, "HideBtn", "Hide [F9]", PvPButtonVariant.Secondary,
                onToggleVisible, 12f, 26f, 74f, false);

            // ---------------- Body ----------------
            VerticalLayoutGroup body = PvPUiFactory.CreateVerticalStack(_panelFrame.Root.transform, "Body", 8f,
                new RectOffset(10, 10, 2, 2), TextAnchor.UpperLeft, true, false);

            // Match card (sprite-framed inset panel).
            PvPPanelFrame matchCard = PvPUiFactory.CreateFramedPanel(body.transform, "MatchCard",
                _theme.CardFillSprite, _theme.CardFrameSprite, p.CardBg, p.CardBorder, includeFrameBorder: false);
            VerticalLayoutGroup cardLayout = matchCard.Root.AddComponent<VerticalLayoutGroup>();
            cardLayout.padding = new RectOffset(10, 10, 8, 10);
            cardLayout.spacing = 6f;
            cardLayout.childControlWidth = true;
            cardLayout.childControlHeight = true;
            cardLayout.childForceExpandWidth = true;
            cardLayout.childForceExpandHeight = false;

            _matchupText = PvPUiFactory.CreateText(matchCard.Root.transform, _theme, "Matchup", "Not connected",
                15f, p.TextPrimary, TextAlignmentOptions.Left, true, false, true);
            _rulesSummaryText = PvPUiFactory.CreateText(matchCard.Root.transform, _theme, "RulesSummary", "",
                13f, p.TextSecondary, TextAlignmentOptions.Left, false, true, true);

            // The click only cycles the mode on the controller. The button label is rewritten by
            // the next Refresh, not by this handler.
            _clashSpeedBtn = PvPUiFactory.CreateButton(matchCard.Root.transform, _theme, "ClashSpeedBtn",
                "Clash Speed: Auto 1x", PvPButtonVariant.Primary,
                onClick: () => PvPMatchController.Instance.CycleClashAutoSpeedMode(),
                fontSize: 14f, minHeight: 32f);

            _leaveBtn = PvPUiFactory.CreateButton(matchCard.Root.transform, _theme, "LeaveLobbyBtn", "Leave Lobby",
                PvPButtonVariant.Danger,
                onClick: () => SteamPvPManager.Instance.LeaveLobby(),
                fontSize: 13f, minHeight: 28f);

            // ---------------- Advanced (collapsible) ----------------
            _advToggleBtn = PvPUiFactory.CreateButton(body.transform, _theme, "AdvToggleBtn", "> Advanced",
                PvPButtonVariant.Ghost,
                onClick: () =>
                {
                    // This lambda reads _advCard, which is assigned below. That is fine because it
                    // runs only on a click, after construction has finished.
                    _advancedExpanded = !_advancedExpanded;
                    _advCard.Root.SetActive(_advancedExpanded);
                    _advToggleBtn.SetText(_advancedExpanded ? "v Advanced" : "> Advanced");
                },
                fontSize: 12f, minHeight: 24f);

            // Created after the toggle button so it stacks directly beneath it in the body.
            _advCard = PvPUiFactory.CreateFramedPanel(body.transform, "AdvCard",
                _theme.CardFillSprite, _theme.CardFrameSprite, p.CardBg, p.CardBorder, includeFrameBorder: false);
            VerticalLayoutGroup advLayout = _advCard.Root.AddComponent<VerticalLayoutGroup>();
            advLayout.padding = new RectOffset(8, 8, 6, 8);
            advLayout.spacing = 6f;
            advLayout.childControlWidth = true;
            advLayout.childControlHeight = true;
            advLayout.childForceExpandWidth = true;
            advLayout.childForceExpandHeight = false;

            HorizontalLayoutGroup testRow = PvPUiFactory.CreateHorizontalRow(_advCard.Root.transform, "Tests",
                6f, null, TextAnchor.MiddleLeft, true, false);
            // Kept so Refresh can show the Ping button row only while the Steam connection is
            // Connected.
            _p2pTestRow = testRow.gameObject;
            PvPUiFactory.CreateButton(testRow.transform, _theme, "PingBtn", "Ping Opponent", PvPButtonVariant.Secondary,
                () => SteamPvPManager.Instance.SendPing(), 12f, 24f);

            PvPPanelFrame logInset = PvPUiFactory.CreateFramedPanel(_advCard.Root.transform, "LogInset",
                _theme.CardFillSprite, _theme.BadgeFrameSprite, p.InsetBg, p.Divider, includeFrameBorder: false);
            VerticalLayoutGroup logLayout = logInset.Root.AddComponent<VerticalLayoutGroup>();
            logLayout.padding = new RectOffset(6, 6, 4, 4);
            logLayout.childControlWidth = true;
            logLayout.childControlHeight = true;
            // The minimum height keeps the log area at a steady size when it holds few or no
            // lines.
            logInset.Root.AddComponent<LayoutElement>().minHeight = 90f;

            _logText = PvPUiFactory.CreateText(logInset.Root.transform, _theme, "LogText", "No events yet.",
                12f, p.TextSecondary, TextAlignmentOptions.TopLeft, false, true, false);

            // The card starts collapsed, consistent with _advancedExpanded being false and the ">
            // Advanced" label.
            _advCard.Root.SetActive(false);
        }

        public void Refresh(bool visible)
        {
            // SetActive is called only when the requested visibility differs from the last one
            // applied.
            if (_lastVisible != visible)
            {
                _lastVisible = visible;
                _panelFrame.Root.SetActive(visible);
            }
            if (!visible)
            {
                // While hidden, none of the match or network state is read.
                return;
            }

            SteamPvPManager steam = SteamPvPManager.Instance;
            PvPMatchController match = PvPMatchController.Instance;
            IPvPTransport activeTransport = PvPTransportHost.Active;
            PvPUiPalette p = _theme.Palette;

            // The ping badge is visible only while the active transport is Connected.
            bool transportConnected = activeTransport.State == PvPConnectionState.Connected;
            _pingBadge.SetVisible(transportConnected);
            if (transportConnected)
            {
                int ping = activeTransport.LastPingMs;
                // A negative ping shows the neutral placeholder. From 0 to 89 ms the badge is
                // green, from 90 to 179 it is amber, and from 180 up it is red. For example, 120
                // ms takes the warning colors.
                if (ping < 0)
                {
                    _pingBadge.Set("... ms", p.InsetBg, p.CardBorder, p.TextMuted);
                }
                else if (ping < 90)
                {
                    _pingBadge.Set(ping + " ms", p.SuccessFill, p.SuccessBorder, p.TextPrimary);
                }
                else if (ping < 180)
                {
                    _pingBadge.Set(ping + " ms", p.WarningFill, p.WarningBorder, p.TextPrimary);
                }
                else
                {
                    _pingBadge.Set(ping + " ms", p.DangerFill, p.DangerBorder, p.TextPrimary);
                }
            }

            // opp stays null unless the transport is connected and reports a non-empty name. A
            // connected opponent with an empty name still shows "Not in a 1v1 lobby".
            string opp = transportConnected && !string.IsNullOrEmpty(activeTransport.OpponentName)
                ? activeTransport.OpponentName : null;
            PvPUiFactory.SetTextIfChanged(_matchupText, opp != null ? "vs " + opp : "Not in a 1v1 lobby");

            // EveryYearDuel gives "Every Year". Any other mode uses the effective interval, so 3
            // gives "Every 3y" and a summary like "Clash: Every 3y  |  <difficulty>  |  Draw".
            string clashDesc = match.Rules.Mode == PvPGameMode.EveryYearDuel
                ? "Every Year" : "Every " + match.Rules.EffectiveClashInterval + "y";
            string tieDesc = match.Rules.TieBreaker == PvPTieBreakerMode.DrawOnDoubleWin
                ? "Draw" : "Faster Wins";
            PvPUiFactory.SetTextIfChanged(_rulesSummaryText,
                "Clash: " + clashDesc + "  |  " + match.GetSyncedDifficultyDisplayName() + "  |  " + tieDesc);

            // Normal1x maps to "Auto 1x" and Fast2x to "Auto 2x". Any other mode shows "Manual".
            // The label is set on every call, not through SetTextIfChanged.
            string speedLabel = match.ClashAutoSpeedMode == ClashAutoSpeedMode.Normal1x ? "Auto 1x"
                : match.ClashAutoSpeedMode == ClashAutoSpeedMode.Fast2x ? "Auto 2x" : "Manual";
            _clashSpeedBtn.SetText("Clash Speed: " + speedLabel);

            // A lobby id of 0 is treated as having no lobby, which hides the leave button.
            _leaveBtn.SetVisible(steam.CurrentLobbyId != 0UL);

            // While collapsed, the log cache is not updated. On re-expanding, an unchanged log
            // keeps its previously built text.
            if (_advancedExpanded)
            {
                // This checks the Steam manager's own state, not the active transport's state that
                // the ping badge uses.
                bool p2pReady = steam.State == PvPConnectionState.Connected;
                if (_p2pTestRow.activeSelf != p2pReady)
                {
                    _p2pTestRow.SetActive(p2pReady);
                }

                IReadOnlyList<string> logs = steam.RecentLogs;
                string tail = logs.Count > 0 ? logs[logs.Count - 1] : string.Empty;
                // The log is rebuilt when either the count or the last entry changes. If the count
                // stays the same but a new last entry replaces the old one, it is still rebuilt. A
                // change only to earlier entries is not noticed.
                if (logs.Count != _lastLogCount || tail != _lastLogTail)
                {
                    _lastLogCount = logs.Count;
                    _lastLogTail = tail;
                    if (logs.Count == 0)
                    {
                        PvPUiFactory.SetTextIfChanged(_logText, "No events yet.");
                    }
                    else
                    {
                        StringBuilder sb = new StringBuilder();
                        // With 3 entries, from is max(0, 3 - 6) = 0 and all 3 are shown.
                        int from = Math.Max(0, logs.Count - MaxLogLines);
                        for (int i = from; i < logs.Count; i++)
                        {
                            // Newlines go only between lines, so the text has no trailing blank
                            // line.
                            if (i > from)
                            {
                                sb.Append('\n');
                            }
                            // Each entry goes through the theme's SanitizeText before it is
                            // displayed.
                            sb.Append(PvPUiTheme.SanitizeText(logs[i]));
                        }
                        PvPUiFactory.SetTextIfChanged(_logText, sb.ToString());
                    }
                }
            }
        }
    }
}
