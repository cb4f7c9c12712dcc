/*
 * Builds the PvP interface's look in code from three parts: a fixed color palette, eight
 * nine-slice sprites drawn pixel by pixel into small point-filtered textures, and the game's own
 * TextMeshPro font. EnsureResources builds the sprites once and makes a first attempt at the font.
 * UI code registers each text label, and each TickFontResolution call retries the font lookup at
 * most every half second. Once the lookup succeeds, that call pushes the font onto every
 * registered label. The sprite builders share IsCornerCut and MinDistToEdge to choose each pixel's
 * color from its position relative to the edges and corners.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using TMPro;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace _9_Kings_Mod.UI
{
    /// <summary>
    /// Single source of truth for the PvP UI visual theme.
    /// 
    /// Builds the pixel-art sprites, resolves the game's TMP font
    /// and applies it to every registered text control.
    /// </summary>
    internal sealed class PvPUiTheme
    {
        // ------- Palette -------
        public PvPUiPalette Palette { get; } = BuildRoyalPalette();

        // ------- Resources -------
        public Sprite? PanelFillSprite { get; private set; }
        /// <summary>
        /// Each surface has a fill sprite and a frame sprite. Fills are drawn in white and light
        /// gray, and frames leave their center transparent.
        /// </summary>
        public Sprite? PanelFrameSprite { get; private set; }
        public Sprite? CardFillSprite { get; private set; }
        public Sprite? CardFrameSprite { get; private set; }
        public Sprite? ButtonFillSprite { get; private set; }
        public Sprite? ButtonFrameSprite { get; private set; }
        public Sprite? BadgeFillSprite { get; private set; }
        public Sprite? BadgeFrameSprite { get; private set; }
        public TMP_FontAsset? GameFont { get; private set; }

        /// <summary>
        /// Unscaled time of the next allowed font lookup; it uses unscaled time so polling
        /// continues while the game's time scale is zero or slowed.
        /// </summary>
        private float _nextFontResolveTime;
        /// <summary>
        /// Set once the font has been pushed to registered labels. After that TickFontResolution
        /// returns immediately, and new labels get the font through RegisterText.
        /// </summary>
        private bool _fontApplied;
        /// <summary>
        /// Labels waiting for the font. Registering the same label twice adds it twice, and
        /// destroyed labels are pruned only during the font push.
        /// </summary>
        private readonly List<TextMeshProUGUI> _registeredTexts = new List<TextMeshProUGUI>();

        /// <summary>
        /// Can be called repeatedly: sprites are built on the first call only, and the font lookup
        /// returns at once after it has succeeded. A font found here is not yet applied to labels
        /// registered earlier; the next TickFontResolution does that.
        /// </summary>
        public void EnsureResources()
        {
            if (!_spritesBuilt)
            {
                BuildPixelSprites();
                _spritesBuilt = true;
            }
            TryResolveGameFont();
        }

        private bool _spritesBuilt;

        /// <summary>
        /// Null labels are ignored. Any other label is kept for the later font push and also gets
        /// the font now if it is already known.
        /// </summary>
        public void RegisterText(TextMeshProUGUI? tmp)
        {
            if (tmp == null) return;
            _registeredTexts.Add(tmp);
            // Apply native game font immediately if resolved
            if (GameFont != null)
            {
                tmp.font = GameFont;
            }
        }

        // Polls for the game font (at most twice per second) and applies it to registered texts once found.
        public void TickFontResolution()
        {
            if (_fontApplied) return; // already resolved and applied
            // Example: a call at 3.2 s sets the next lookup to 3.7 s, so calls in between return
            // without scanning the scene.
            if (Time.unscaledTime < _nextFontResolveTime) return;
            _nextFontResolveTime = Time.unscaledTime + 0.5f;

            if (TryResolveGameFont())
            {
                if (GameFont != null)
                {
                    // Iterates backwards so RemoveAt does not shift entries not yet visited; a
                    // label destroyed by Unity compares equal to null and is pruned.
                    for (int i = _registeredTexts.Count - 1; i >= 0; i--)
                    {
                        var tmp = _registeredTexts[i];
                        if (tmp == null)
                        {
                            _registeredTexts.RemoveAt(i);
                            continue;
                        }
                        tmp.font = GameFont;
                    }
                    _fontApplied = true;
                }
            }
        }

        /// <summary>
        /// Returns the input untouched when no character is above '~', the last printable ASCII
        /// character. Otherwise it maps a fixed set of dashes, arrows, bullets, hearts and curly
        /// quotes to ASCII and leaves any other non-ASCII characters as they are. Null or empty
        /// input gives an empty string.
        /// </summary>
        public static string SanitizeText(string text)
        {
            // Only sweep and sanitize if characters beyond printable ASCII are present
            if (string.IsNullOrEmpty(text)) return string.Empty;
            bool hasUnsupported = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c > '~' && c != '\n' && c != '\r' && c != '\t')
                {
                    hasUnsupported = true;
                    break;
                }
            }
            if (!hasUnsupported) return text;

            return text
                .Replace("—", "-")
                .Replace("–", "-")
                .Replace("→", "->")
                .Replace("←", "<-")
                .Replace("•", "|")
                .Replace("▸", ">")
                .Replace("▾", "v")
                .Replace("♥", "HP")
                .Replace("❤", "HP")
                .Replace("‘", "'")
                .Replace("’", "'")
                .Replace("“", "\"")
                .Replace("”", "\"");
        }

        // ------------------------------------------------------------
        //  Game Font Resolution
        // ------------------------------------------------------------

        private bool TryResolveGameFont()
        {
            // The cached font short-circuits every later call.
            if (GameFont != null) return true;

            try
            {
                // 1. If TMP settings Instance is fully loaded, use the native game default asset!
                var settings = TMP_Settings.s_Instance;
                // TMP's configured default font asset is preferred over anything found in the
                // scene.
                if (settings != null && settings.m_defaultFontAsset != null)
                {
                    GameFont = settings.m_defaultFontAsset;
                    Plugin.Log?.LogInfo($"[PvPUI] Resolved native TMP font from TMP_Settings: '{GameFont.name}'");
                    return true;
                }

                // 2. Fallback: Scan all TMP labels in the active scene and adopt TauSans!
                var allTmpText = UnityEngine.Object.FindObjectsOfType<TMP_Text>();
                // Otherwise every active TMP_Text in the scene is scanned. A font whose name
                // contains TauSans wins at once, and the first non-null font seen is kept as a
                // fallback.
                if (allTmpText != null)
                {
                    TMP_FontAsset? firstFont = null;
                    for (int i = 0; i < allTmpText.Length; i++)
                    {
                        var label = allTmpText[i];
                        if (label == null || label.font == null) continue;
                        var fontName = label.font.name ?? string.Empty;
                        if (fontName.IndexOf("TauSans", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            GameFont = label.font;
                            Plugin.Log?.LogInfo($"[PvPUI] Resolved native TauSans TMP font from scene: '{GameFont.name}'");
                            return true;
                        }
                        if (firstFont == null) firstFont = label.font;
                    }

                    // If no label in the scene has a font, nothing is cached and false is
                    // returned, so the next tick tries again.
                    if (firstFont != null)
                    {
                        GameFont = firstFont;
                        Plugin.Log?.LogInfo($"[PvPUI] Resolved fallback TMP font from scene: '{GameFont.name}'");
                        return true;
                    }
                }
            }
            catch { }

            // Exceptions during lookup are swallowed and treated as "not found yet", so polling
            // simply continues.
            return false;
        }

        // ------------------------------------------------------------
        //  Geometric Sprites
        // ------------------------------------------------------------

        private void BuildPixelSprites()
        {
            // Sets size, corner cut and slice border per surface. Each border is wider than the
            // decorated edge band, so nine-slice stretching only scales plain interior pixels.
            PanelFillSprite  = CreateChamferedFillSprite(16, 16, cornerCut: 2, border: new Vector4(5, 5, 5, 5));
            PanelFrameSprite = CreateMedievalFrameSprite(16, 16, cornerCut: 2, border: new Vector4(5, 5, 5, 5), doubleTrim: true);
            CardFillSprite   = CreateChamferedFillSprite(12, 12, cornerCut: 1, border: new Vector4(4, 4, 4, 4));
            CardFrameSprite  = CreateMedievalFrameSprite(12, 12, cornerCut: 1, border: new Vector4(4, 4, 4, 4), doubleTrim: false);
            ButtonFillSprite  = CreateButtonFillSprite(12, 12, cornerCut: 1, border: new Vector4(4, 4, 4, 4));
            ButtonFrameSprite = CreateMedievalFrameSprite(12, 12, cornerCut: 1, border: new Vector4(4, 4, 4, 4), doubleTrim: false);
            BadgeFillSprite  = CreateChamferedFillSprite(10, 10, cornerCut: 1, border: new Vector4(3, 3, 3, 3));
            BadgeFrameSprite = CreateSimpleOutlineSprite(10, 10, cornerCut: 1, border: new Vector4(3, 3, 3, 3));
        }

        private static Sprite CreateChamferedFillSprite(int w, int h, int cornerCut, Vector4 border)
        {
            var tex = MakePointTexture(w, h);
            var clear = new Color(0f, 0f, 0f, 0f);
            var fill = Color.white;

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Pixels inside the chamfer are transparent; every other pixel is opaque
                    // white.
                    bool isCutCorner = IsCornerCut(x, y, w, h, cornerCut);
                    tex.SetPixel(x, y, isCutCorner ? clear : fill);
                }
            }
            // Apply uploads the SetPixel changes without generating mipmaps and keeps the texture
            // readable; the sprite would not show the drawn pixels without it.
            tex.Apply(false, false);
            return MakeSlicedSprite(tex, border);
        }

        private static Sprite CreateButtonFillSprite(int w, int h, int cornerCut, Vector4 border)
        {
            var tex = MakePointTexture(w, h);
            var clear = new Color(0f, 0f, 0f, 0f);
            var fillWhite = new Color(1f, 1f, 1f, 1f);
            var fillGray = new Color(0.88f, 0.88f, 0.88f, 1f);
            var fillDark = new Color(0.68f, 0.68f, 0.68f, 1f);

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Texture row 0 is the bottom in Unity, so y >= h - 3 is the top band. For h =
                    // 12, rows 9–11 are white, 0–2 dark and 3–8 gray.
                    if (IsCornerCut(x, y, w, h, cornerCut))
                    {
                        tex.SetPixel(x, y, clear);
                    }
                    else
                    {
                        // Top 3 pixel rows are raised (bright pixel highlights for embossing)
                        if (y >= h - 3)
                        {
                            tex.SetPixel(x, y, fillWhite);
                        }
                        // Bottom 3 pixel rows are recessed (dark pixel shadows for embossing)
                        else if (y <= 2)
                        {
                            tex.SetPixel(x, y, fillDark);
                        }
                        // Middle rows are standard gray
                        else
                        {
                            tex.SetPixel(x, y, fillGray);
                        }
                    }
                }
            }
            tex.Apply(false, false);
            return MakeSlicedSprite(tex, border);
        }

        private static Sprite CreateMedievalFrameSprite(int w, int h, int cornerCut, Vector4 border, bool doubleTrim)
        {
            var tex = MakePointTexture(w, h);
            var clear = new Color(0f, 0f, 0f, 0f);
            var ironOuter = new Color(0.08f, 0.07f, 0.09f, 0.96f); // 1px dark steel outer edge
            var highlight = new Color(1.00f, 1.00f, 1.00f, 1.00f); // 1px bright top-left highlights
            var midtone = new Color(0.82f, 0.80f, 0.78f, 0.98f);    // 1px gray midtone
            var innerShadow = new Color(0.15f, 0.13f, 0.16f, 0.72f); // 1px bottom-right shadow / inner core

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (IsCornerCut(x, y, w, h, cornerCut))
                    {
                        tex.SetPixel(x, y, clear);
                        continue;
                    }

                    // Layers are chosen by distance to the nearest edge: 0 is the dark outer line,
                    // 1 is a bevel of highlight and midtone, and 2 is the inner band. Deeper
                    // pixels are transparent, so the frame is hollow.
                    int distToEdge = MinDistToEdge(x, y, w, h);
                    // Pixels beside a cut-away corner also get the outer color, so the dark line
                    // follows the chamfer diagonally. Neighbor checks outside the texture return
                    // false and add nothing.
                    bool isOnCutEdge = IsCornerCut(x + 1, y, w, h, cornerCut) ||
                                       IsCornerCut(x - 1, y, w, h, cornerCut) ||
                                       IsCornerCut(x, y + 1, w, h, cornerCut) ||
                                       IsCornerCut(x, y - 1, w, h, cornerCut);

                    if (distToEdge == 0 || isOnCutEdge)
                    {
                        tex.SetPixel(x, y, ironOuter);
                    }
                    else if (distToEdge == 1)
                    {
                        // y == h - 2 is the top row of this ring, since Unity rows count up from
                        // the bottom. The top and left sides are lit, and the bottom and right
                        // sides use the midtone.
                        bool isTopOrLeft = (y == h - 2) || (x == 1);
                        tex.SetPixel(x, y, isTopOrLeft ? highlight : midtone);
                    }
                    else if (doubleTrim && distToEdge == 2)
                    {
                        // With doubleTrim, the four corner pixels of the third ring are lit; for w
                        // = h = 16 those are (2,2), (2,13), (13,2) and (13,13).
                        bool isRingCorner = (x == 2 || x == w - 3) && (y == 2 || y == h - 3);
                        tex.SetPixel(x, y, isRingCorner ? highlight : innerShadow);
                    }
                    else if (!doubleTrim && distToEdge == 2)
                    {
                        tex.SetPixel(x, y, innerShadow);
                    }
                    else
                    {
                        tex.SetPixel(x, y, clear);
                    }
                }
            }
            tex.Apply(false, false);
            return MakeSlicedSprite(tex, border);
        }

        private static Sprite CreateSimpleOutlineSprite(int w, int h, int cornerCut, Vector4 border)
        {
            var tex = MakePointTexture(w, h);
            var clear = new Color(0f, 0f, 0f, 0f);
            var outline = new Color(0.95f, 0.95f, 0.95f, 0.96f); // Clean bright gray outline

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (IsCornerCut(x, y, w, h, cornerCut))
                    {
                        tex.SetPixel(x, y, clear);
                    }
                    else
                    {
                        // Only the outermost ring of pixels and pixels beside a chamfer are drawn;
                        // the rest is transparent.
                        int dist = MinDistToEdge(x, y, w, h);
                        bool onCut = IsCornerCut(x + 1, y, w, h, cornerCut) ||
                                     IsCornerCut(x - 1, y, w, h, cornerCut) ||
                                     IsCornerCut(x, y + 1, w, h, cornerCut) ||
                                     IsCornerCut(x, y - 1, w, h, cornerCut);
                        tex.SetPixel(x, y, (dist == 0 || onCut) ? outline : clear);
                    }
                }
            }
            tex.Apply(false, false);
            return MakeSlicedSprite(tex, border);
        }

        /// <summary>
        /// A pixel is cut when its horizontal plus vertical steps to the nearest corner are fewer
        /// than cut. With cut = 2, pixels (0,0), (1,0) and (0,1) are cut in each corner but (1,1)
        /// is not. Coordinates outside the texture are never cut.
        /// </summary>
        private static bool IsCornerCut(int x, int y, int w, int h, int cut)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return false;
            int dx = Math.Min(x, w - 1 - x);
            int dy = Math.Min(y, h - 1 - y);
            return dx + dy < cut;
        }

        /// <summary>
        /// Distance in pixels to the nearest of the four edges; on a 12-wide texture, x = 10 has
        /// distance 1.
        /// </summary>
        private static int MinDistToEdge(int x, int y, int w, int h)
        {
            int dx = Math.Min(x, w - 1 - x);
            int dy = Math.Min(y, h - 1 - y);
            return Math.Min(dx, dy);
        }

        private static Texture2D MakePointTexture(int w, int h)
        {
            // No mipmaps, point filtering and clamped wrap keep the tiny pixel art crisp when
            // scaled. DontSave keeps the generated texture out of saved scenes and assets.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontSave;
            return tex;
        }

        /// <summary>
        /// The border sets the nine-slice margins in pixels, in the order left, bottom, right, top.
        /// The pivot is centered and 100 pixels map to one unit.
        /// </summary>
        private static Sprite MakeSlicedSprite(Texture2D tex, Vector4 border)
        {
            var sprite = Sprite.Create(
                tex,
                new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f),
                100f, 0, SpriteMeshType.FullRect, border);
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        /// <summary>
        /// Unpacks a 0xRRGGBB integer into 0–1 channels; for example, 0xFF8000 gives r = 1, g ≈
        /// 0.502, b = 0.
        /// </summary>
        private static Color Hex(int rgb, float a = 1f)
        {
            float r = ((rgb >> 16) & 0xff) / 255f;
            float g = ((rgb >> 8) & 0xff) / 255f;
            float b = (rgb & 0xff) / 255f;
            return new Color(r, g, b, a);
        }

        /// <summary>
        /// Colors are passed by position, so their order must match the PvPUiPalette constructor's
        /// parameter order. The palette is built once per theme through the Palette initializer.
        /// </summary>
        private static PvPUiPalette BuildRoyalPalette() => new PvPUiPalette(
            Hex(0x14121B, 0.96f),
            Hex(0x211C2D, 0.99f),
            Hex(0x1C1826, 0.96f),
            Hex(0x0E0C13, 0.95f),
            Hex(0x07050B, 0.72f),

            Hex(0xD8B154, 1.00f),
            Hex(0x524566, 0.95f),
            Hex(0x453A57, 0.88f),

            Hex(0xF0CA67, 1.00f),
            Hex(0xF6EFE0, 1.00f),
            Hex(0xC9BFCE, 1.00f),
            Hex(0x8E8499, 1.00f),
            Hex(0xF2CC68, 1.00f),

            Hex(0x06040A, 0.92f),
            Hex(0x1E5434, 0.98f),
            Hex(0x52C77D, 1.00f),
            Hex(0x6D1E26, 0.98f),
            Hex(0xE65C68, 1.00f),
            Hex(0x664612, 0.98f),
            Hex(0xF0B948, 1.00f),
            Hex(0x24385C, 0.98f),
            Hex(0x6A9CE0, 1.00f),

            Hex(0x312847, 1.00f),
            Hex(0xC9A24B, 1.00f),
            Hex(0x262133, 1.00f),
            Hex(0x6C5D85, 1.00f),
            Hex(0x6B4F19, 1.00f),
            Hex(0xF2CC68, 1.00f),
            Hex(0x1D1928, 0.92f),
            Hex(0x544869, 0.90f)
        );
    }
}
