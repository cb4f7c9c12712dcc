/*
 * Builds and drives a full-screen modal shown after a PvP match ends. The constructor creates a
 * scrim that also serves as the root, a centered card with an outcome header, reason text, score
 * card, a hidden rematch banner, a history inset holding a fixed pool of row texts, and action
 * buttons, then hides everything. Refresh decides visibility from the controller's phase and the
 * caller's dismissed flag. When shown, it tints the frame and header by outcome and fills in the
 * reason, score and rematch banner. History rows are rewritten only when the history length
 * changes. Rematch and Main Menu call into PvPMatchController.Instance, while "Inspect Board" only
 * invokes the caller's dismiss callback.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using _9_Kings_Mod.Gameplay;
using _9_Kings_Mod.Networking;

namespace _9_Kings_Mod.UI
{
    // ===================================================================
    //  PvPMatchOverModal - the match-over / rematch surface.
    //  A modal card with an outcome banner, the match-over reason,
    //  the final heart score, an incoming-rematch banner, and the
    //  recent clash history rendered as colored rows.
    // ===================================================================
    internal sealed class PvPMatchOverModal
    {
        /// <summary>
        /// This is the size of the row pool created once in BuildModal. Only the newest entries, up
        /// to this many, are displayed.
        /// </summary>
        private const int MaxHistoryRows = 10;

        private readonly PvPUiTheme _theme;
        /// <summary>
        /// May be null, since the Inspect Board handler uses a null-conditional invoke.
        /// </summary>
        private readonly Action _onDismiss;

        private GameObject _root;
        private Image _scrim;
        private PvPPanelFrame _modalFrame;
        private Image _headerBg;
        private TextMeshProUGUI _headlineText;
        private TextMeshProUGUI _reasonText;
        private PvPPanelFrame _scoreCard;
        private TextMeshProUGUI _scoreText;
        private PvPPanelFrame _rematchBanner;
        private TextMeshProUGUI _rematchBannerText;
        private TextMeshProUGUI _historyHeaderText;
        private PvPPanelFrame _historyInset;
        private TextMeshProUGUI _emptyHistoryText;
        private PvPButton _rematchBtn;
        private PvPButton _mainMenuBtn;
        private PvPButton _hideBtn;
        /// <summary>
        /// Row i of this pool displays history entry visibleStart + i in Refresh.
        /// </summary>
        private readonly List<TextMeshProUGUI> _historyRowTexts = new List<TextMeshProUGUI>();

        // Render-gating: only rebuild history when the history length changes.
        private int _lastHistoryCount = -1;

        public PvPMatchOverModal(Transform canvasRoot, PvPUiTheme theme, Action onDismiss)
        {
            _theme = theme;
            _onDismiss = onDismiss;
            BuildModal(canvasRoot);
        }

        private void BuildModal(Transform canvasRoot)
        {
            PvPUiPalette p = _theme.Palette;

            // The scrim image is the modal's root, so toggling _root shows or hides the scrim and
            // the card together.
            _scrim = PvPUiFactory.CreateSolidRect(canvasRoot, "PvPMatchOverModal", p.ScrimBg, true);
            _root = _scrim.gameObject;
            // Full-screen scrim behind the modal card.
            PvPUiFactory.StretchFull(_scrim.rectTransform, 0f, 0f, 0f, 0f);

            _modalFrame = PvPUiFactory.CreateFramedPanel(_root.transform, "ModalCard",
                _theme.PanelFillSprite, _theme.PanelFrameSprite, p.PanelBg, p.PanelBorder,
                includeFrameBorder: true);

            // The card is centered on screen at a fixed width of 580. Its height comes from the
            // ContentSizeFitter below.
            RectTransform mr = _modalFrame.Rect;
            mr.anchorMin = new Vector2(0.5f, 0.5f);
            mr.anchorMax = new Vector2(0.5f, 0.5f);
            mr.pivot = new Vector2(0.5f, 0.5f);
            mr.anchoredPosition = Vector2.zero;
            mr.sizeDelta = new Vector2(580f, 0f);

            // Children are forced to the full inner width, 580 - 5 - 5 = 570.
            VerticalLayoutGroup mainLayout = _modalFrame.Root.AddComponent<VerticalLayoutGroup>();
            mainLayout.padding = new RectOffset(5, 5, 5, 16);
            mainLayout.spacing = 12f;
            mainLayout.childAlignment = TextAnchor.UpperCenter;
            mainLayout.childControlWidth = true;
            mainLayout.childControlHeight = true;
            mainLayout.childForceExpandWidth = true;
            mainLayout.childForceExpandHeight = false;

            ContentSizeFitter fitter = _modalFrame.Root.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // ---------------- Header banner ----------------
            _headerBg = PvPUiFactory.CreateSolidRect(_modalFrame.Root.transform, "HeaderBar", p.HeaderBg, false);
            LayoutElement headerLe = _headerBg.gameObject.AddComponent<LayoutElement>();
            // The header band is fixed at 60 units high. Its fill color is replaced by the outcome
            // color in Refresh.
            headerLe.minHeight = 60f;
            headerLe.preferredHeight = 60f;

            _headlineText = PvPUiFactory.CreateText(_headerBg.transform, _theme, "Headline", "1v1 VICTORY!",
                28f, p.TextPrimary, TextAlignmentOptions.Center, true, false, true);
            // The headline fills the header through StretchFull instead of a layout group, inset
            // by the margins given.
            PvPUiFactory.StretchFull(_headlineText.rectTransform, 16f, 16f, 0f, 0f);

            // ---------------- Body ----------------
            VerticalLayoutGroup body = PvPUiFactory.CreateVerticalStack(_modalFrame.Root.transform, "Body", 10f,
                new RectOffset(18, 18, 2, 2), TextAnchor.UpperLeft, true, false);

            _reasonText = PvPUiFactory.CreateText(body.transform, _theme, "ReasonText", "",
                18f, p.TextSecondary, TextAlignmentOptions.Center, false, true, true);

            _scoreCard = PvPUiFactory.CreateFramedPanel(body.transform, "ScoreCard",
                _theme.CardFillSprite, _theme.CardFrameSprite, p.CardBg, p.CardBorder, includeFrameBorder: false);
            HorizontalLayoutGroup scoreLayout = _scoreCard.Root.AddComponent<HorizontalLayoutGroup>();
            scoreLayout.padding = new RectOffset(14, 14, 10, 10);
            scoreLayout.childControlWidth = true;
            scoreLayout.childControlHeight = true;

            // This text is only a placeholder. Refresh overwrites it with the live score line.
            _scoreText = PvPUiFactory.CreateText(_scoreCard.Root.transform, _theme, "ScoreText", "Final Hearts: You 5 - 0 Opponent",
                19f, p.TextGold, TextAlignmentOptions.Center, true, false, true);

            _rematchBanner = PvPUiFactory.CreateFramedPanel(body.transform, "RematchBanner",
                _theme.BadgeFillSprite, _theme.BadgeFrameSprite, p.SuccessFill, p.SuccessBorder,
                includeFrameBorder: false);
            HorizontalLayoutGroup bannerLayout = _rematchBanner.Root.AddComponent<HorizontalLayoutGroup>();
            bannerLayout.padding = new RectOffset(12, 12, 7, 7);
            bannerLayout.childControlWidth = true;
            bannerLayout.childControlHeight = true;

            _rematchBannerText = PvPUiFactory.CreateText(_rematchBanner.Root.transform, _theme, "RematchText",
                "Opponent is ready for a Rematch!", 16f, p.TextPrimary, TextAlignmentOptions.Center, true, false, true);
            // The banner stays hidden until Refresh sees that the opponent wants a rematch.
            _rematchBanner.Root.SetActive(false);

            _historyHeaderText = PvPUiFactory.CreateText(body.transform, _theme, "HistoryHeader", "CLASH HISTORY",
                15f, p.TextGold, TextAlignmentOptions.Left, true, false, true);

            _historyInset = PvPUiFactory.CreateFramedPanel(body.transform, "HistoryInset",
                _theme.CardFillSprite, _theme.BadgeFrameSprite, p.InsetBg, p.CardBorder, includeFrameBorder: false);
            VerticalLayoutGroup historyLayout = _historyInset.Root.AddComponent<VerticalLayoutGroup>();
            historyLayout.padding = new RectOffset(12, 12, 10, 10);
            historyLayout.spacing = 4f;
            historyLayout.childAlignment = TextAnchor.UpperLeft;
            historyLayout.childControlWidth = true;
            historyLayout.childControlHeight = true;
            historyLayout.childForceExpandWidth = true;
            historyLayout.childForceExpandHeight = false;
            // The minimum height keeps the history box from collapsing when only the empty message
            // or a few rows are shown.
            _historyInset.Root.AddComponent<LayoutElement>().minHeight = 140f;

            // This message is shown only when the history count is zero.
            _emptyHistoryText = PvPUiFactory.CreateText(_historyInset.Root.transform, _theme, "EmptyHistory",
                "No clashes completed before match ended.", 15f, p.TextMuted, TextAlignmentOptions.Left, false, false, false);

            // All rows are created up front and start hidden. Refresh shows and fills them instead
            // of creating or destroying objects.
            for (int i = 0; i < MaxHistoryRows; i++)
            {
                TextMeshProUGUI row = PvPUiFactory.CreateText(_historyInset.Root.transform, _theme, "HistoryRow_" + i,
                    "", 15f, p.TextPrimary, TextAlignmentOptions.Left, false, false, false);
                row.gameObject.SetActive(false);
                _historyRowTexts.Add(row);
            }

            // ---------------- Actions ----------------
            HorizontalLayoutGroup actions = PvPUiFactory.CreateHorizontalRow(body.transform, "PrimaryActions",
                10f, null, TextAnchor.MiddleLeft, true, false);
            _rematchBtn = PvPUiFactory.CreateButton(actions.transform, _theme, "RematchBtn", "Rematch",
                PvPButtonVariant.Gold,
                onClick: () => PvPMatchController.Instance.RequestRematchAndGoToKingSelection(),
                fontSize: 17f, minHeight: 42f);
            _mainMenuBtn = PvPUiFactory.CreateButton(actions.transform, _theme, "MainMenuBtn", "Main Menu",
                PvPButtonVariant.Secondary,
                onClick: () => PvPMatchController.Instance.ReturnToMainMenuFromMatchOver(),
                fontSize: 17f, minHeight: 42f);
            // This button sits in the body, not in the actions row, so it takes its own full-width
            // line below the two main buttons.
            _hideBtn = PvPUiFactory.CreateButton(body.transform, _theme, "HideModalBtn", "Inspect Board",
                PvPButtonVariant.Ghost,
                onClick: () => _onDismiss?.Invoke(),
                fontSize: 14f, minHeight: 32f);

            // The modal starts hidden until a Refresh call finds the match in the MatchOver phase.
            _root.SetActive(false);
        }

        public void Refresh(PvPMatchController match, bool dismissed)
        {
            // The modal shows only for an active match in the MatchOver phase that the caller has
            // not dismissed.
            bool show = match.IsMatchActive
                        && match.TurnPhase == PvPTurnPhase.MatchOver
                        && !dismissed;
            if (_root.activeSelf != show)
            {
                _root.SetActive(show);
                // When the modal becomes visible, clearing the cached count forces the history
                // block below to rebuild.
                if (show)
                {
                    _lastHistoryCount = -1;
                }
            }
            if (!show)
            {
                return;
            }

            PvPUiPalette palette = _theme.Palette;

            Color outcomeBorder;
            Color outcomeFill;
            string headline;
            // Victory uses the success colors and Defeat the danger colors. Any other outcome
            // falls through to the warning colors and the draw headline.
            switch (match.MatchOutcome)
            {
                case PvPMatchOutcome.Victory:
                    outcomeBorder = palette.SuccessBorder;
                    outcomeFill = palette.SuccessFill;
                    headline = "1v1 VICTORY!";
                    break;
                case PvPMatchOutcome.Defeat:
                    outcomeBorder = palette.DangerBorder;
                    outcomeFill = palette.DangerFill;
                    headline = "1v1 DEFEAT";
                    break;
                default:
                    outcomeBorder = palette.WarningBorder;
                    outcomeFill = palette.WarningFill;
                    headline = "1v1 MATCH DRAW";
                    break;
            }

            // Only the border takes the outcome color. The card fill stays the normal panel
            // background.
            _modalFrame.SetColors(palette.PanelBg, outcomeBorder);
            _headerBg.color = outcomeFill;
            PvPUiFactory.SetTextIfChanged(_headlineText, headline);

            // A null or empty reason hides the reason line, so the layout closes the gap it would
            // leave.
            bool hasReason = !string.IsNullOrEmpty(match.MatchOverReason);
            if (_reasonText.gameObject.activeSelf != hasReason)
            {
                _reasonText.gameObject.SetActive(hasReason);
            }
            if (hasReason)
            {
                PvPUiFactory.SetTextIfChanged(_reasonText, match.MatchOverReason);
            }

            // The label falls back to "Opponent" when there is no active transport or its name is
            // empty.
            string opponentLabel = !string.IsNullOrEmpty(PvPTransportHost.Active?.OpponentName)
                ? PvPTransportHost.Active.OpponentName : "Opponent";
            // Produces, for example, "You 3  -  2 Opponent   |   4 Clashes   |   Year 7".
            PvPUiFactory.SetTextIfChanged(_scoreText,
                "You " + match.LocalHearts + "  -  " + match.OpponentHearts + " " + opponentLabel
                + "   |   " + match.ClashesCompleted + " Clashes   |   Year " + match.CurrentWaveNumber);

            // ---------------- Rematch banner (visibility + copy only when changed) ----------------
            bool oppWantsRematch = match.OpponentWantsRematch;
            // SetActive is called only when the banner's wanted state differs from its current
            // one.
            if (_rematchBanner.Root.activeSelf != oppWantsRematch)
            {
                _rematchBanner.Root.SetActive(oppWantsRematch);
            }
            if (oppWantsRematch)
            {
                PvPUiFactory.SetTextIfChanged(_rematchBannerText, opponentLabel + " is ready for a Rematch!");
            }

            // ---------------- Clash history (only when the list length changes) ----------------
            IReadOnlyList<ClashHistoryEntry> history = match.ClashHistory;
            // Only the length is compared, so an entry whose contents change while the count stays
            // the same is not redrawn.
            if (history.Count != _lastHistoryCount)
            {
                _lastHistoryCount = history.Count;
                bool hasHistory = history.Count > 0;
                _emptyHistoryText.gameObject.SetActive(!hasHistory);

                // With 14 entries, visibleStart is 4 and visibleCount is 10, so rows 0 to 9 show
                // entries 4 to 13. With 3 entries, rows 3 to 9 are hidden.
                int visibleStart = Math.Max(0, history.Count - MaxHistoryRows);
                int visibleCount = history.Count - visibleStart;
                for (int i = 0; i < MaxHistoryRows; i++)
                {
                    TextMeshProUGUI rowText = _historyRowTexts[i];
                    bool rowVisible = hasHistory && i < visibleCount;
                    rowText.gameObject.SetActive(rowVisible);
                    if (rowVisible)
                    {
                        ClashHistoryEntry entry = history[visibleStart + i];
                        // Each side's flag becomes a word: a won clash reads "Defended" and a lost
                        // one reads "Fell".
                        string localFate = entry.LocalWon ? "Defended" : "Fell";
                        string opponentFate = entry.OpponentWon ? "Defended" : "Fell";
                        // For example, "Y5: <summary>  [Defended vs Fell]  ->  3-2".
                        string line = "Y" + entry.Wave + ": " + entry.Summary + "  [" + localFate + " vs " + opponentFate + "]  ->  "
                                      + entry.LocalHeartsAfter + "-" + entry.OpponentHeartsAfter;
                        PvPUiFactory.SetTextIfChanged(rowText, line);

                        // Outcome-role highlighting for clash history rows.
                        string summary = (entry.Summary ?? string.Empty).ToUpperInvariant();
                        // The summary is matched without regard to case. "WON" is checked first,
                        // so a summary containing both words is green. A summary containing "WON"
                        // turns the row green even when the flags show a local loss. When neither
                        // word appears, the flags decide: only local winning gives green, only the
                        // opponent winning gives red, and both or neither give amber.
                        if (summary.Contains("WON") || (entry.LocalWon && !entry.OpponentWon))
                        {
                            rowText.color = palette.SuccessBorder;
                        }
                        else if (summary.Contains("LOST") || (!entry.LocalWon && entry.OpponentWon))
                        {
                            rowText.color = palette.DangerBorder;
                        }
                        else
                        {
                            rowText.color = palette.WarningBorder;
                        }
                    }
                }
            }
        }
    }
}
