// Stand-in for UnityEngine's assets and scene components (Texture2D, Sprite, SpriteRenderer,
// AudioClip/AudioSource, ParticleSystem, Canvas, CanvasGroup), so the mod's code
// runs without the Unity engine. Nothing renders or plays: values are kept and read back.
using System;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public partial class Texture2D : Texture
    {
        private Color[] m_Pixels;
        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;
        public int applyCount { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat;
            m_Pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color; }
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge, whatever wrapMode says. Unity
        /// instead repeats or clamps them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_Pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_Pixels, Math.Min(colors.Length, m_Pixels.Length));
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Nothing is uploaded; the call only bumps applyCount and may clear isReadable. GetPixel
        /// and GetPixels keep working afterwards, unlike Unity, which throws when reading a texture
        /// that is no longer readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { applyCount++; if (makeNoLongerReadable) isReadable = false; }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public SpriteMeshType meshType { get; private set; }
        public uint extrude { get; private set; }
        public Bounds bounds => new Bounds(
            new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture is null) return null;
            return new Sprite
            {
                texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit, extrude = extrude, meshType = meshType, border = border, name = texture.name,
            };
        }
    }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }
    }

    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
    }

    public partial class AudioClip : Object
    {
        public int samples { get; private set; } = 44100;
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        public AudioClip lastPlayedClip { get; private set; }
        public int playCount { get; private set; }
        /// <summary>
        /// isPlaying becomes true only when a clip is set, and only Stop clears it. In Unity it
        /// also turns false by itself once a non-looping clip ends.
        /// </summary>
        public void Play() { isPlaying = clip != null; lastPlayedClip = clip; playCount++; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { lastPlayedClip = clip; playCount++; }
        public void Stop() => isPlaying = false;
    }

    public partial class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public int playCount { get; private set; }
        public void Play() => Play(true);
        /// <summary>
        /// The withChildren argument is ignored, and isPlaying stays true until Stop. Unity's
        /// system also stops by itself when a non-looping duration ends.
        /// </summary>
        public void Play(bool withChildren) { isPlaying = true; playCount++; }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren) => isPlaying = false;
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public float scaleFactor { get; set; } = 1f;
        public bool isRootCanvas => transform.parent is null || transform.parent.GetComponentInParent<Canvas>(true) is null;
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public partial class CanvasRenderer : Component
    {
        public bool cull { get; set; }
    }
}
