// Plain stand-in of Unity's UnityEngine.UI (Graphic, Image, Selectable/Button, ScrollRect, RectMask2D,
// CanvasScaler, GraphicRaycaster) for building and running the plug-in off the game. Nothing is
// drawn; components are plain data with working events. Hosts click with Button.Press().
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.UI;

/// <summary>
/// Clips nothing in this stub, unlike Unity, where RectMask2D culls child graphics that fall
/// outside its rect.
/// </summary>
[RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
public abstract class Graphic : UIBehaviour {
    [SerializeField] protected Color m_Color = Color.white;
    [SerializeField] private bool m_RaycastTarget = true;
    public virtual Color color { get => m_Color; set => m_Color = value; }
    public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
    public RectTransform rectTransform => transform as RectTransform;
    public Canvas canvas => GetComponentInParent<Canvas>(true);
}

public abstract class MaskableGraphic : Graphic { public bool maskable { get; set; } = true; }

public class Image : MaskableGraphic, ILayoutElement {
    public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
    [SerializeField] private Sprite m_Sprite;
    public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
    public Sprite overrideSprite { get; set; }
    public Sprite activeSprite => overrideSprite ? overrideSprite : sprite;
    public Type type { get; set; } = Type.Simple;
    public bool preserveAspect { get; set; }
    float SpriteSize(int axis) {
        var s = activeSprite;
        if (!s) return 0f;
        float ppu = s.pixelsPerUnit / (canvas ? canvas.referencePixelsPerUnit : 100f);
        if (type == Type.Simple || type == Type.Filled) return s.rect.size[axis] / ppu;
        return (axis == 0 ? s.border.x + s.border.z : s.border.y + s.border.w) / ppu;
    }
    public virtual float minWidth => 0f;
    public virtual float preferredWidth => SpriteSize(0);
    public virtual float minHeight => 0f;
    public virtual float preferredHeight => SpriteSize(1);
    public virtual int layoutPriority => 0;
}

public struct ColorBlock {
    public Color normalColor { get; set; }
    public Color highlightedColor { get; set; }
    public Color pressedColor { get; set; }
    public Color selectedColor { get; set; }
    public Color disabledColor { get; set; }
    public float colorMultiplier { get; set; }
    public float fadeDuration { get; set; }
    public static ColorBlock defaultColorBlock => new ColorBlock {
        normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
        selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f
    };
}

public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler {
    [SerializeField] private bool m_Interactable = true;
    [SerializeField] private Graphic m_TargetGraphic;
    /// <summary>
    /// The color block is only stored here and no state tint ever reaches targetGraphic, unlike
    /// Unity's color-tint transition.
    /// </summary>
    [SerializeField] private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
    public bool interactable { get => m_Interactable; set => m_Interactable = value; }
    public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
    public ColorBlock colors { get => m_Colors; set => m_Colors = value; }

    // interactable, and no enclosing CanvasGroup forbids interaction.
    public virtual bool IsInteractable() {
        if (!m_Interactable) return false;
        for (var t = transform; t != null; t = t.parent) {
            foreach (var g in t.GetComponents<CanvasGroup>()) {
                if (!g.enabled) continue;
                if (!g.interactable) return false;
                if (g.ignoreParentGroups) return true;
            }
        }
        return true;
    }
    public virtual void OnSelect(BaseEventData eventData) { }
    public virtual void OnDeselect(BaseEventData eventData) { }
}

public class Button : Selectable {
    [Serializable] public class ButtonClickedEvent : UnityEvent { }
    [SerializeField] private ButtonClickedEvent m_OnClick = new();
    public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

    // Stand-in host helper: clicks as Unity would (only when active in hierarchy,
    // enabled and interactable). Returns whether onClick was invoked.
    public bool Press() {
        if (!IsActive() || !IsInteractable()) return false;
        m_OnClick.Invoke();
        return true;
    }
}

// Scrolling moves content.anchoredPosition; positions are measured in the view's local space
// from the content and view rects (content grown to the view size, as uGUI does). Clamped
// content is kept inside the view at once; Elastic content snaps back in LateUpdate.
[RequireComponent(typeof(RectTransform))]
public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler {
    public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
    [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
    Vector2 m_PointerStart, m_ContentStart;
    bool m_Dragging;
    public RectTransform content { get; set; }
    public RectTransform viewport { get; set; }
    public bool horizontal { get; set; } = true;
    public bool vertical { get; set; } = true;
    public MovementType movementType { get; set; } = MovementType.Elastic;
    /// <summary>
    /// Elasticity, inertia and decelerationRate are never read in this stub: Elastic content jumps
    /// back in one step and nothing keeps moving after a drag, unlike Unity, which eases back and
    /// glides on.
    /// </summary>
    public float elasticity { get; set; } = 0.1f;
    public bool inertia { get; set; } = true;
    public float decelerationRate { get; set; } = 0.135f;
    public float scrollSensitivity { get; set; } = 1f;
    public Vector2 velocity { get; set; }
    public ScrollRectEvent onValueChanged { get; set; } = new();
    RectTransform View => viewport != null ? viewport : (RectTransform)transform;

    Rect Bounds(Vector2 delta) {
        Vector2 min = content.rect.min + content.PivotInParent + delta, size = content.rect.size, view = View.rect.size;
        for (int a = 0; a < 2; a++) if (size[a] < view[a]) { min[a] -= (view[a] - size[a]) * content.pivot[a]; size[a] = view[a]; }
        return new Rect(min, size);
    }
    Vector2 Offset(Vector2 delta) {
        Vector2 o = Vector2.zero;
        if (movementType == MovementType.Unrestricted) return o;
        Rect v = View.rect, c = Bounds(delta);
        for (int a = 0; a < 2; a++) {
            if (!(a == 0 ? horizontal : vertical)) continue;
            float cmin = c.min[a], cmax = cmin + c.size[a], vmin = v.min[a], vmax = vmin + v.size[a];
            if (cmin > vmin) o[a] = vmin - cmin; else if (cmax < vmax) o[a] = vmax - cmax;
        }
        return o;
    }
    void Move(Vector2 p, bool clamp) {
        if (clamp && movementType == MovementType.Clamped) p += Offset(p - content.anchoredPosition);
        if (!horizontal) p.x = content.anchoredPosition.x;
        if (!vertical) p.y = content.anchoredPosition.y;
        if (p == content.anchoredPosition) return;
        content.anchoredPosition = p;
        onValueChanged.Invoke(normalizedPosition);
    }

    public Vector2 normalizedPosition { get => new Vector2(Get(0), Get(1)); set { Set(value.x, 0); Set(value.y, 1); } }
    float Get(int a) {
        if (content == null) return 0f;
        Rect v = View.rect, c = Bounds(Vector2.zero);
        if (c.size[a] <= v.size[a] + 0.001f) return v.min[a] > c.min[a] ? 1f : 0f;
        return (v.min[a] - c.min[a]) / (c.size[a] - v.size[a]);
    }
    void Set(float value, int a) {
        if (content == null) return;
        Rect v = View.rect, c = Bounds(Vector2.zero);
        Vector2 p = content.anchoredPosition;
        p[a] += v.min[a] - value * (c.size[a] - v.size[a]) - c.min[a];
        Move(p, false);
    }

    public virtual void OnInitializePotentialDrag(PointerEventData e) => velocity = Vector2.zero;
    public virtual void OnBeginDrag(PointerEventData e) {
        if (e.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
        m_PointerStart = e.position; m_ContentStart = content.anchoredPosition; m_Dragging = true;
    }
    public virtual void OnDrag(PointerEventData e) {
        if (!m_Dragging || !IsActive()) return;
        var canvas = GetComponentInParent<Canvas>(true);
        // The drag moves content one to one with the pointer, divided by the canvas scale; Unity
        // slows Elastic content dragged past the view edge with a rubber-band falloff, which this
        // stub leaves out.
        Move(m_ContentStart + (e.position - m_PointerStart) / (canvas != null ? Mathf.Max(0.0001f, canvas.scaleFactor) : 1f), true);
    }
    public virtual void OnEndDrag(PointerEventData e) => m_Dragging = false;
    public virtual void OnScroll(PointerEventData e) {
        if (!IsActive() || content == null) return;
        Vector2 d = e.scrollDelta;
        d.y *= -1;
        if (vertical && !horizontal) { if (Mathf.Abs(d.x) > Mathf.Abs(d.y)) d.y = d.x; d.x = 0; }
        if (horizontal && !vertical) { if (Mathf.Abs(d.y) > Mathf.Abs(d.x)) d.x = d.y; d.y = 0; }
        Move(content.anchoredPosition + d * scrollSensitivity, true);
    }
    protected virtual void LateUpdate() {
        if (content == null || m_Dragging || movementType == MovementType.Unrestricted) return;
        Vector2 o = Offset(Vector2.zero);
        if (o != Vector2.zero) Move(content.anchoredPosition + o, false);
    }
}

[RequireComponent(typeof(RectTransform))]
public class RectMask2D : UIBehaviour { }

[RequireComponent(typeof(Canvas))]
public class CanvasScaler : UIBehaviour {
    public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
    public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
    public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
    public float scaleFactor { get; set; } = 1f;
    public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;
    public float matchWidthOrHeight { get; set; }

    internal float ComputeScaleFactor() {
        // ConstantPhysicalSize gives a fixed 1 here, unlike Unity, which works the factor out from
        // the screen DPI.
        if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return uiScaleMode == ScaleMode.ConstantPixelSize ? scaleFactor : 1f;
        float w = Screen.width / Mathf.Max(1f, referenceResolution.x), h = Screen.height / Mathf.Max(1f, referenceResolution.y);
        switch (screenMatchMode) {
            case ScreenMatchMode.Expand: return Mathf.Min(w, h);
            case ScreenMatchMode.Shrink: return Mathf.Max(w, h);
            default:
                float lw = Mathf.Log(Mathf.Max(1e-6f, w), 2), lh = Mathf.Log(Mathf.Max(1e-6f, h), 2);
                return Mathf.Pow(2, Mathf.Lerp(lw, lh, matchWidthOrHeight));
        }
    }
}

[RequireComponent(typeof(Canvas))]
public class GraphicRaycaster : BaseRaycaster { }
