// Stand-in for the game engine (Unity): canvases and the UI package (graphics, selectables, scroll views, layout).
// Nothing is drawn: a graphic's vertices are its rect corners, rebuilt when dirty.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace = 2 }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Color32 color;
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
        public Canvas rootCanvas => GetComponentsInParent<Canvas>(true).LastOrDefault() ?? this;

        // Rebuilds dirty graphics and sizes screen-space root canvases to the screen (as before rendering).
        public static void ForceUpdateCanvases()
        {
            // No layout pass runs here; in Unity this call also performs pending layout rebuilds
            // before the graphic rebuilds.
            foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                if (c.enabled && c.isRootCanvas && c.renderMode != RenderMode.WorldSpace) c.FitScreen();
            UI.Graphic.RebuildDirty();
        }

        void FitScreen()
        {
            if (transform is not RectTransform rt) return;
            var scaler = GetComponent<UI.CanvasScaler>();
            scaleFactor = scaler != null && scaler.enabled ? scaler.ComputeScale() : 1f;
            var screen = new Vector2(Screen.width, Screen.height);
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = screen / scaleFactor;
            rt.anchoredPosition = screen / 2f;
            rt.localScale = Vector3.one * scaleFactor;
        }

        internal override void OnAdded()
        {
            if (transform is not RectTransform) gameObject.AddComponent<RectTransform>();
            if (isRootCanvas) FitScreen();
        }
    }

    public sealed class CanvasRenderer : Component { }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public abstract class BaseRaycaster : UIBehaviour { }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new();
        public static EventSystem current
        {
            get => systems.FirstOrDefault(s => s != null && s.isActiveAndEnabled);
            set { if (value == null) return; systems.Remove(value); systems.Insert(0, value); }
        }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        internal override void OnAdded() => systems.Add(this);
    }
}

namespace UnityEngine.UI
{
    internal interface IVertexEffect { void Modify(List<UIVertex> vertices); }

    public abstract class Graphic : UIBehaviour
    {
        static readonly List<Graphic> dirty = new();
        internal List<UIVertex> vertices = new();

        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);

        public virtual void SetVerticesDirty() { if (!dirty.Contains(this)) dirty.Add(this); }

        internal override void OnAdded()
        {
            if (transform is not RectTransform) gameObject.AddComponent<RectTransform>();
            if (GetComponent<CanvasRenderer>() == null) gameObject.AddComponent<CanvasRenderer>();
            SetVerticesDirty();
        }

        internal override void ResetClone() { base.ResetClone(); vertices = new List<UIVertex>(); }

        internal static void RebuildDirty()
        {
            var list = dirty.ToArray();
            dirty.Clear();
            foreach (var g in list) if (g != null && g.isActiveAndEnabled) g.Rebuild();
        }

        // The mesh is the rect's four corners, then each vertex effect on the object modifies it.
        internal virtual void Rebuild()
        {
            vertices.Clear();
            Rect r = rectTransform.rect;
            foreach (var p in new[] { r.min, new Vector2(r.xMin, r.yMax), r.max, new Vector2(r.xMax, r.yMin) })
                vertices.Add(new UIVertex { position = p, color = color, normal = Vector3.back });
            foreach (var e in GetComponents<IVertexEffect>()) e.Modify(vertices);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255), selectedColor = new Color32(245, 245, 245, 255),
            fadeDuration = 0.1f
        };
    }

    public class Selectable : UIBehaviour
    {
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool on = true;
        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new();

        public bool isOn { get => on; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool notify)
        {
            // Only the flag and the event change here; Unity's Toggle also fades its graphic and
            // informs its ToggleGroup.
            if (on == value) return;
            on = value;
            if (notify) onValueChanged.Invoke(value);
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, BottomToTop = 2 }
        public class ScrollEvent : UnityEvent<float> { }
        float v;
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new();
        public float value
        {
            get => v;
            // handleRect is never moved here, while Unity's scrollbar repositions its handle's
            // anchors after each change.
            set { value = Mathf.Clamp01(value); if (v == value) return; v = value; onValueChanged.Invoke(value); }
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        float Hidden => content == null ? 0f : content.rect.height - ((viewport != null ? viewport : transform as RectTransform)?.rect.height ?? 0f);

        // 1 is the top, 0 the bottom; the content moves up by the part scrolled past.
        public float verticalNormalizedPosition
        {
            // The stub reads the position from content.anchoredPosition.y alone, which agrees with
            // Unity's bounds-based value only for content whose top meets the viewport top at y 0.
            // Example: content 500 high in a 200 viewport at y 150 gives 1 - 150/300 = 0.5.
            get => Hidden > 0f ? 1f - Mathf.Clamp01(content.anchoredPosition.y / Hidden) : 1f;
            set
            {
                if (content == null) return;
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - Mathf.Clamp01(value)) * Mathf.Max(0f, Hidden));
                if (verticalScrollbar != null) verticalScrollbar.value = Mathf.Clamp01(value);
            }
        }
    }

    public class InputField : Selectable { }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        // Width/height ratios blended in log space by matchWidthOrHeight.
        internal float ComputeScale()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float lw = Mathf.Log(Screen.width / referenceResolution.x, 2f), lh = Mathf.Log(Screen.height / referenceResolution.y, 2f);
            return Mathf.Pow(2f, Mathf.LerpUnclamped(lw, lh, matchWidthOrHeight));
        }
    }

    public class GraphicRaycaster : BaseRaycaster { }
    public class RectMask2D : UIBehaviour { }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new();
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public static class LayoutRebuilder
    {
        // Stacks the children of vertical groups top-down (inner groups first).
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            foreach (Transform child in layoutRoot)
                if (child is RectTransform crt && child.gameObject.activeInHierarchy) ForceRebuildLayoutImmediate(crt);
            var g = layoutRoot.GetComponent<VerticalLayoutGroup>();
            if (g == null || !g.enabled) return;
            // Unlike Unity's group, children are not expanded to fill spare height
            // (childForceExpand), not placed by childAlignment and get no flexible size, and only
            // VerticalLayoutGroup is laid out.
            float y = g.padding.top, width = layoutRoot.rect.width - g.padding.horizontal;
            foreach (var c in Items(layoutRoot))
            {
                c.anchorMin = c.anchorMax = new Vector2(0f, 1f);
                Vector2 size = c.sizeDelta;
                if (g.childControlHeight) size.y = PreferredHeight(c);
                if (g.childControlWidth) size.x = width;
                c.sizeDelta = size;
                c.anchoredPosition = new Vector2(g.padding.left + size.x * c.pivot.x, -y - size.y * (1f - c.pivot.y));
                y += size.y + g.spacing;
            }
        }

        static IEnumerable<RectTransform> Items(RectTransform rt) =>
            rt.children.OfType<RectTransform>().Where(c => c.gameObject.activeInHierarchy && c.GetComponent<LayoutElement>()?.ignoreLayout != true);

        // A LayoutElement's preferred height, a group's content, a text's measure, a LayoutElement's minimum, else the rect.
        static float PreferredHeight(RectTransform rt)
        {
            var le = rt.GetComponent<LayoutElement>();
            // A LayoutElement preferredHeight wins here even when it is below its minHeight; Unity
            // takes the larger of the minimum and the preferred height.
            if (le != null && le.preferredHeight >= 0f) return le.preferredHeight;
            var g = rt.GetComponent<VerticalLayoutGroup>();
            if (g != null && g.enabled)
            {
                var items = Items(rt).Select(PreferredHeight).ToList();
                return g.padding.vertical + items.Sum() + g.spacing * Mathf.Max(0, items.Count - 1);
            }
            var text = rt.GetComponent<TMPro.TMP_Text>();
            if (text != null) return text.preferredHeight;
            return le != null && le.minHeight >= 0f ? le.minHeight : rt.rect.height;
        }
    }
}
