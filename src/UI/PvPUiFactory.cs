using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace _9_Kings_Mod.UI
{
    internal enum PvPButtonVariant
    {
        Primary,
        Secondary,
        Success,
        Danger,
        DangerSoft,
        Gold,
        Ghost
    }

    /// <summary>
    /// Builds the uGUI pieces every PvP screen is made of. Every object gets a RectTransform and is
    /// parented without keeping its world position, so the local layout values apply as given.
    /// </summary>
    internal static class PvPUiFactory
    {
        public static Canvas CreateRootCanvas(string name, int sortingOrder)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>();
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;

            // Sizes in the screens are authored for 1080p; the scaler keeps them proportional.
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            go.AddComponent<GraphicRaycaster>();
            // The overlay lives across scene loads (main menu, king selection, gameplay).
            UnityEngine.Object.DontDestroyOnLoad(go);
            return canvas;
        }

        /// <summary>
        /// The fill is the root's own Image. The frame and the accent wash are stretched children
        /// that layout groups ignore, so a layout group added to Root only arranges content.
        /// Without includeFrameBorder there is no frame, and the border colour goes unused.
        /// </summary>
        public static PvPPanelFrame CreateFramedPanel(Transform parent, string name, Sprite? fillSprite, Sprite? frameSprite,
            Color fill, Color border, bool includeFrameBorder = true, bool showAccentWash = false, bool raycast = false)
        {
            GameObject go = CreateUiObject(parent, name);
            Image fillImage = AddImage(go, fillSprite, fill, raycast);

            Image? wash = null;
            if (showAccentWash)
            {
                // A faint band of the border colour over the top half.
                wash = AddImage(CreateOverlay(go.transform, "AccentWash"), null, PvPPanelFrame.WashOf(border), false);
                wash.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            }

            Image? frame = includeFrameBorder
                ? AddImage(CreateOverlay(go.transform, "Frame"), frameSprite, border, false)
                : null;
            return new PvPPanelFrame(go, fillImage, frame, wash);
        }

        public static Image CreateSolidRect(Transform parent, string name, Color color, bool raycast = false)
        {
            return AddImage(CreateUiObject(parent, name), null, color, raycast);
        }

        /// <summary>
        /// The text is sanitised and registered with the theme, which applies the game font.
        /// stretch anchors it to fill its parent; a layout group above it still decides its rect.
        /// </summary>
        public static TextMeshProUGUI CreateText(Transform parent, PvPUiTheme theme, string name, string text, float fontSize,
            Color color, TextAlignmentOptions alignment = TextAlignmentOptions.Left, bool bold = false,
            bool wordWrap = false, bool stretch = false)
        {
            GameObject go = CreateUiObject(parent, name);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.text = PvPUiTheme.SanitizeText(text);
            tmp.fontSize = fontSize;
            tmp.color = color;
            tmp.alignment = alignment;
            tmp.enableWordWrapping = wordWrap;
            tmp.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            // Labels never take clicks, so buttons underneath receive them.
            tmp.raycastTarget = false;
            if (stretch) StretchFull(tmp.rectTransform, 0f, 0f, 0f, 0f);
            theme.RegisterText(tmp);
            return tmp;
        }

        /// <summary>
        /// minHeight is both the minimum and the preferred height. A fixedWidth of -1 (any
        /// negative) means no fixed width; stretch lets the button take spare row width.
        /// </summary>
        public static PvPButton CreateButton(Transform parent, PvPUiTheme theme, string name, string label,
            PvPButtonVariant variant, Action onClick, float fontSize = 16f, float minHeight = 34f,
            float fixedWidth = -1f, bool stretch = false)
        {
            GameObject go = CreateUiObject(parent, name);
            Image fill = AddImage(go, theme.ButtonFillSprite, Color.white, true);
            Image frame = AddImage(CreateOverlay(go.transform, "Frame"), theme.ButtonFrameSprite, Color.white, false);

            var button = go.AddComponent<Button>();
            button.targetGraphic = fill;
            if (onClick != null) button.onClick.AddListener(onClick);

            TextMeshProUGUI text = CreateText(go.transform, theme, "Label", label, fontSize, theme.Palette.TextPrimary,
                TextAlignmentOptions.Center, bold: true, wordWrap: false, stretch: true);
            StretchFull(text.rectTransform, 6f, 6f, 2f, 2f);

            AddSize(go, minHeight, fixedWidth, stretch);
            var result = new PvPButton(button, fill, frame, text);
            result.ApplyVariant(theme, variant);
            return result;
        }

        /// <summary>
        /// Starts in the neutral look (inset fill, card border, muted text) until Set is called.
        /// </summary>
        public static PvPBadge CreateBadge(Transform parent, PvPUiTheme theme, string name, string text, float fontSize,
            float minHeight, float fixedWidth = -1f)
        {
            PvPUiPalette p = theme.Palette;
            GameObject go = CreateUiObject(parent, name);
            Image fill = AddImage(go, theme.BadgeFillSprite, p.InsetBg, false);
            Image frame = AddImage(CreateOverlay(go.transform, "Frame"), theme.BadgeFrameSprite, p.CardBorder, false);
            TextMeshProUGUI label = CreateText(go.transform, theme, "Label", text, fontSize, p.TextMuted,
                TextAlignmentOptions.Center, bold: true, wordWrap: false, stretch: true);
            AddSize(go, minHeight, fixedWidth, false);
            return new PvPBadge(go, fill, frame, label);
        }

        /// <summary>
        /// Children's width and height are always controlled by the group. A null padding means
        /// none.
        /// </summary>
        public static VerticalLayoutGroup CreateVerticalStack(Transform parent, string name, float spacing, RectOffset? padding,
            TextAnchor alignment, bool forceExpandWidth = false, bool forceExpandHeight = false)
        {
            var group = CreateUiObject(parent, name).AddComponent<VerticalLayoutGroup>();
            ConfigureGroup(group, spacing, padding, alignment, forceExpandWidth, forceExpandHeight);
            return group;
        }

        /// <summary>
        /// Without forceExpandWidth only children with a flexible width (stretch) share the spare
        /// width, so fixed-width buttons keep their size.
        /// </summary>
        public static HorizontalLayoutGroup CreateHorizontalRow(Transform parent, string name, float spacing, RectOffset? padding,
            TextAnchor alignment, bool forceExpandWidth = false, bool forceExpandHeight = false)
        {
            var group = CreateUiObject(parent, name).AddComponent<HorizontalLayoutGroup>();
            ConfigureGroup(group, spacing, padding, alignment, forceExpandWidth, forceExpandHeight);
            return group;
        }

        /// <summary>
        /// Anchors the rect to all four parent edges, inset by the given margins in pixels.
        /// </summary>
        public static void StretchFull(RectTransform rt, float left, float right, float top, float bottom)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// Compares after sanitising, so an unchanged text is never reassigned (which would make
        /// the label rebuild its mesh every frame). Null labels are ignored.
        /// </summary>
        public static void SetTextIfChanged(TextMeshProUGUI? tmp, string text)
        {
            if (tmp == null) return;
            string clean = PvPUiTheme.SanitizeText(text);
            if (tmp.text != clean) tmp.text = clean;
        }

        // ------------------------------------------------------------
        //  Helpers
        // ------------------------------------------------------------

        private static GameObject CreateUiObject(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>();
            go.transform.SetParent(parent, false);
            return go;
        }

        // A stretched child that the parent's layout group skips.
        private static GameObject CreateOverlay(Transform parent, string name)
        {
            GameObject go = CreateUiObject(parent, name);
            StretchFull((RectTransform)go.transform, 0f, 0f, 0f, 0f);
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            return go;
        }

        private static Image AddImage(GameObject go, Sprite? sprite, Color color, bool raycast)
        {
            var image = go.AddComponent<Image>();
            if (sprite != null)
            {
                image.sprite = sprite;
                // The theme sprites are 9-sliced: corners stay fixed and only the middle stretches.
                image.type = Image.Type.Sliced;
            }
            image.color = color;
            image.raycastTarget = raycast;
            return image;
        }

        private static void AddSize(GameObject go, float minHeight, float fixedWidth, bool stretch)
        {
            var le = go.AddComponent<LayoutElement>();
            le.minHeight = minHeight;
            le.preferredHeight = minHeight;
            if (fixedWidth >= 0f)
            {
                le.minWidth = fixedWidth;
                le.preferredWidth = fixedWidth;
            }
            le.flexibleWidth = stretch ? 1f : 0f;
        }

        private static void ConfigureGroup(HorizontalOrVerticalLayoutGroup group, float spacing, RectOffset? padding,
            TextAnchor alignment, bool forceExpandWidth, bool forceExpandHeight)
        {
            group.spacing = spacing;
            group.padding = padding ?? new RectOffset(0, 0, 0, 0);
            group.childAlignment = alignment;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = forceExpandWidth;
            group.childForceExpandHeight = forceExpandHeight;
        }
    }

    /// <summary>
    /// A panel built by PvPUiFactory.CreateFramedPanel. Root carries the fill Image; content and
    /// layout groups go on Root.
    /// </summary>
    internal sealed class PvPPanelFrame
    {
        public GameObject Root { get; }
        public RectTransform Rect { get; }

        private readonly Image _fill;
        private readonly Image? _frame;
        private readonly Image? _wash;

        public PvPPanelFrame(GameObject root, Image fill, Image? frame, Image? wash)
        {
            Root = root;
            Rect = (RectTransform)root.transform;
            _fill = fill;
            _frame = frame;
            _wash = wash;
        }

        public void SetColors(Color fill, Color border)
        {
            _fill.color = fill;
            if (_frame != null) _frame.color = border;
            if (_wash != null) _wash.color = WashOf(border);
        }

        // The accent wash is the border colour at 12% alpha.
        internal static Color WashOf(Color border) => new Color(border.r, border.g, border.b, 0.12f);
    }

    internal sealed class PvPButton
    {
        public Button Button { get; }
        public PvPButtonVariant Variant { get; private set; }

        private readonly Image _fill;
        private readonly Image _frame;
        private readonly TextMeshProUGUI _label;

        public PvPButton(Button button, Image fill, Image frame, TextMeshProUGUI label)
        {
            Button = button;
            _fill = fill;
            _frame = frame;
            _label = label;
        }

        public void SetText(string text) => PvPUiFactory.SetTextIfChanged(_label, text);

        public void SetVisible(bool visible)
        {
            GameObject go = Button.gameObject;
            if (go.activeSelf != visible) go.SetActive(visible);
        }

        /// <summary>
        /// Success and Danger reuse the status colours. DangerSoft is a shadow fill with a danger
        /// border and label; Ghost has a muted label.
        /// </summary>
        public void ApplyVariant(PvPUiTheme theme, PvPButtonVariant variant)
        {
            PvPUiPalette p = theme.Palette;
            Color fill, border, text = p.TextPrimary;
            switch (variant)
            {
                case PvPButtonVariant.Primary:    fill = p.BtnPrimaryFill;   border = p.BtnPrimaryBorder; break;
                case PvPButtonVariant.Success:    fill = p.SuccessFill;      border = p.SuccessBorder; break;
                case PvPButtonVariant.Danger:     fill = p.DangerFill;       border = p.DangerBorder; break;
                case PvPButtonVariant.DangerSoft: fill = p.Shadow;           border = p.DangerBorder; text = p.DangerBorder; break;
                case PvPButtonVariant.Gold:       fill = p.BtnGoldFill;      border = p.BtnGoldBorder; break;
                case PvPButtonVariant.Ghost:      fill = p.BtnGhostFill;     border = p.BtnGhostBorder; text = p.TextSecondary; break;
                default:                          fill = p.BtnSecondaryFill; border = p.BtnSecondaryBorder; break;
            }
            Variant = variant;
            _fill.color = fill;
            _frame.color = border;
            _label.color = text;
        }
    }

    internal sealed class PvPBadge
    {
        private readonly GameObject _root;
        private readonly Image _fill;
        private readonly Image _frame;
        private readonly TextMeshProUGUI _label;

        public PvPBadge(GameObject root, Image fill, Image frame, TextMeshProUGUI label)
        {
            _root = root;
            _fill = fill;
            _frame = frame;
            _label = label;
        }

        public void Set(string text, Color fill, Color border, Color textColor)
        {
            PvPUiFactory.SetTextIfChanged(_label, text);
            _fill.color = fill;
            _frame.color = border;
            _label.color = textColor;
        }

        public void SetVisible(bool visible)
        {
            if (_root.activeSelf != visible) _root.SetActive(visible);
        }
    }
}
