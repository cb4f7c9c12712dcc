// Stand-in for UnityEngine.Events, UnityEngine.EventSystems and UnityEngine.UI (uGUI): events,
// graphics, buttons, layout components and canvas pieces, so the mod's code runs without the Unity
// engine. Nothing is laid out or drawn; Button.Press() is how the runner clicks.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    /// <summary>
    /// Events keep their listeners in a plain delegate list and call them in order from a snapshot,
    /// so a listener may add or remove others while an invoke runs. The UI components only store
    /// their settings, starting from Unity's defaults. Selectable checks interactability up the
    /// CanvasGroup chain, and Button.Press ties that check to onClick.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract partial class UnityEventBase
    {
        private List<Delegate> m_Calls = new();
        public int listenerCount => m_Calls.Count;
        /// <summary>
        /// Always 0, since no listeners come from serialized data here, while Unity counts the ones
        /// set in the inspector.
        /// </summary>
        public int GetPersistentEventCount() => 0;
        public void RemoveAllListeners() => m_Calls.Clear();
        protected void AddCall(Delegate call) { if (call != null) m_Calls.Add(call); }
        protected void RemoveCall(Delegate call) => m_Calls.RemoveAll(d => d.Equals(call) || (d.Target == call?.Target && d.Method == call?.Method));
        protected void InvokeCalls(params object[] args)
        {
            foreach (var d in m_Calls.ToArray())
            {
                if (d is Action a) a();
                else if (d is UnityAction u) u();
                else d.DynamicInvoke(args);
            }
        }
        // Instantiate gives a copy its own event holding the same listeners.
        internal UnityEventBase CloneWithListeners()
        {
            var e = (UnityEventBase)MemberwiseClone();
            e.m_Calls = new List<Delegate>(m_Calls);
            return e;
        }
    }

    // AddListener also takes any delegate with the same signature (e.g. a System.Action), as the
    // interop layer converts those for the mod.
    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void AddListener(Delegate call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void RemoveListener(Delegate call) => RemoveCall(call);
        public void Invoke() => InvokeCalls();
    }
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
        public UIBehaviour() { }
        public UIBehaviour(IntPtr pointer) : base(pointer) { }
        public virtual bool IsActive() => isActiveAndEnabled;
        public bool IsDestroyed() => this == null;
    }

    public partial class EventSystem : UIBehaviour
    {
        private static EventSystem s_Current;
        public static EventSystem current { get => s_Current != null ? s_Current : FindObjectOfType<EventSystem>(); set => s_Current = value; }
        public GameObject currentSelectedGameObject { get; private set; }
        public GameObject firstSelectedGameObject { get; set; }
        public bool sendNavigationEvents { get; set; } = true;
        /// <summary>
        /// Only stores the object, while Unity also sends deselect and select events to the old and
        /// new selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }

    public partial class BaseRaycaster : UIBehaviour { }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract partial class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
    }

    public abstract partial class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool fillCenter { get; set; } = true;
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public partial struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.gray,
            selectedColor = Color.white, disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f };
    }

    public partial struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode m_Mode;
        public bool m_WrapAround;
        public Selectable m_SelectOnUp, m_SelectOnDown, m_SelectOnLeft, m_SelectOnRight;
        public Mode mode { get => m_Mode; set => m_Mode = value; }
        public bool wrapAround { get => m_WrapAround; set => m_WrapAround = value; }
        public Selectable selectOnUp { get => m_SelectOnUp; set => m_SelectOnUp = value; }
        public Selectable selectOnDown { get => m_SelectOnDown; set => m_SelectOnDown = value; }
        public Selectable selectOnLeft { get => m_SelectOnLeft; set => m_SelectOnLeft = value; }
        public Selectable selectOnRight { get => m_SelectOnRight; set => m_SelectOnRight = value; }
        public static Navigation defaultNavigation => new Navigation { m_Mode = Mode.Automatic };
    }

    public partial class Selectable : UIBehaviour
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        // Like Unity: a CanvasGroup above with interactable off disables the control too.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t is not null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (g.enabled && !g.interactable) return false;
                    if (g.enabled && g.ignoreParentGroups) return true;
                }
            return true;
        }
        public virtual void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
    }

    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // The runner's click: fires onClick only while the button is active and interactable.
        // A listener that throws is logged, as Unity's event system does.
        public bool Press()
        {
            if (!IsActive() || !IsInteractable()) return false;
            try { onClick?.Invoke(); }
            catch (Exception e) { Debug.LogException(e is System.Reflection.TargetInvocationException t && t.InnerException != null ? t.InnerException : e); }
            return true;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
        public int layoutPriority { get; set; } = 1;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract partial class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        public bool reverseArrangement { get; set; }
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    [RequireComponent(typeof(RectTransform))]
    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    [RequireComponent(typeof(Canvas))]
    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
    }

    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }
        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; }
    }

    public abstract partial class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();
    }

    public partial class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public partial class Outline : Shadow { }

    public static partial class LayoutRebuilder
    {
        /// <summary>
        /// Both do nothing, so sizes and positions stay as code set them, while Unity recalculates
        /// layout groups and fitters.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}
