/*
 * Holds the PvP UI colours in get-only properties set once by the constructor. A palette therefore
 * cannot change after it is built, and switching colours means building a new instance.
 */
using UnityEngine;

namespace _9_Kings_Mod.UI
{
    /// <summary>
    /// The colours of the PvP UI. Built once by PvPUiTheme.BuildRoyalPalette, which passes all 30
    /// colours in constructor order, grouped as: backgrounds, borders, text, status, buttons.
    /// </summary>
    internal sealed class PvPUiPalette
    {
        // ------- Backgrounds -------
        public Color PanelBg { get; }
        public Color HeaderBg { get; }
        public Color CardBg { get; }
        public Color InsetBg { get; }
        public Color ScrimBg { get; }

        // ------- Borders -------
        public Color PanelBorder { get; }
        public Color CardBorder { get; }
        public Color Divider { get; }

        // ------- Text and accent -------
        public Color TextGold { get; }
        /// <summary>
        /// TextGold and GoldAccent are stored as separate values and neither is derived from the
        /// other, so changing one leaves the other as the builder passed it.
        /// </summary>
        public Color TextPrimary { get; }
        public Color TextSecondary { get; }
        public Color TextMuted { get; }
        public Color GoldAccent { get; }

        // ------- Status -------
        // Near-black shadow; the soft danger button uses it as its fill.
        public Color Shadow { get; }
        /// <summary>
        /// Apart from Shadow, the status colours come in Fill/Border pairs, one pair each for
        /// success, danger, warning and info.
        /// </summary>
        public Color SuccessFill { get; }
        public Color SuccessBorder { get; }
        public Color DangerFill { get; }
        public Color DangerBorder { get; }
        public Color WarningFill { get; }
        public Color WarningBorder { get; }
        public Color InfoFill { get; }
        public Color InfoBorder { get; }

        // ------- Buttons -------
        public Color BtnPrimaryFill { get; }
        /// <summary>
        /// Each of the four button styles (primary, secondary, gold and ghost) is likewise a
        /// Fill/Border pair; no hover or pressed shades are stored.
        /// </summary>
        public Color BtnPrimaryBorder { get; }
        public Color BtnSecondaryFill { get; }
        public Color BtnSecondaryBorder { get; }
        public Color BtnGoldFill { get; }
        public Color BtnGoldBorder { get; }
        public Color BtnGhostFill { get; }
        public Color BtnGhostBorder { get; }

        /// <summary>
        /// All 30 parameters are Color, so the compiler accepts any two swapped arguments without
        /// complaint. Callers must pass them in exactly this order, which follows the property
        /// groups above one to one.
        /// </summary>
        public PvPUiPalette(
            Color panelBg, Color headerBg, Color cardBg, Color insetBg, Color scrimBg,
            Color panelBorder, Color cardBorder, Color divider,
            Color textGold, Color textPrimary, Color textSecondary, Color textMuted, Color goldAccent,
            Color shadow, Color successFill, Color successBorder, Color dangerFill, Color dangerBorder,
            Color warningFill, Color warningBorder, Color infoFill, Color infoBorder,
            Color btnPrimaryFill, Color btnPrimaryBorder, Color btnSecondaryFill, Color btnSecondaryBorder,
            Color btnGoldFill, Color btnGoldBorder, Color btnGhostFill, Color btnGhostBorder)
        {
            // Color is a struct, so each assignment stores a copy, and later changes to the
            // caller's variables do not reach the palette.
            PanelBg = panelBg;
            HeaderBg = headerBg;
            CardBg = cardBg;
            InsetBg = insetBg;
            ScrimBg = scrimBg;

            PanelBorder = panelBorder;
            CardBorder = cardBorder;
            Divider = divider;

            TextGold = textGold;
            TextPrimary = textPrimary;
            TextSecondary = textSecondary;
            TextMuted = textMuted;
            GoldAccent = goldAccent;

            Shadow = shadow;
            SuccessFill = successFill;
            SuccessBorder = successBorder;
            DangerFill = dangerFill;
            DangerBorder = dangerBorder;
            WarningFill = warningFill;
            WarningBorder = warningBorder;
            InfoFill = infoFill;
            InfoBorder = infoBorder;

            BtnPrimaryFill = btnPrimaryFill;
            BtnPrimaryBorder = btnPrimaryBorder;
            BtnSecondaryFill = btnSecondaryFill;
            BtnSecondaryBorder = btnSecondaryBorder;
            BtnGoldFill = btnGoldFill;
            BtnGoldBorder = btnGoldBorder;
            BtnGhostFill = btnGhostFill;
            BtnGhostBorder = btnGhostBorder;
        }
    }
}
