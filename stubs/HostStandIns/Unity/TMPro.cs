// Stand-in for TextMeshPro (namespace TMPro): text components, font assets and settings, so the
// mod's code runs without the Unity engine. Text is kept, never rendered.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, Converted = 65535,
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public partial class TMP_Asset : ScriptableObject { }

    public partial class TMP_FontAsset : TMP_Asset { }

    public partial class TMP_Settings : ScriptableObject
    {
        public static TMP_Settings s_Instance;
        public TMP_FontAsset m_defaultFontAsset;
        /// <summary>
        /// This returns whatever is held in s_Instance, and null until someone assigns it.
        /// TextMeshPro instead loads its settings asset from Resources on first access.
        /// </summary>
        public static TMP_Settings instance => s_Instance;
        public static TMP_FontAsset defaultFontAsset => s_Instance?.m_defaultFontAsset;
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        private string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get => textWrappingMode != TextWrappingModes.NoWrap; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public void SetText(string sourceText) => text = sourceText;
        /// <summary>
        /// Does nothing here, unlike TextMeshPro, which regenerates the text mesh and its layout
        /// data.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
