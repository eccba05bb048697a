// Plain stand-in of Unity's uGUI layout components (LayoutElement, Horizontal/Vertical/Grid
// layout groups, ContentSizeFitter, LayoutRebuilder, LayoutUtility) for building and running the
// plug-in off the game. They are plain data: nothing moves or resizes children. LayoutUtility
// answers from the components (uGUI's priority rule; a layout group sums or maxes its children).
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public interface ILayoutElement
{
    float minWidth { get; }
    float preferredWidth { get; }
    float minHeight { get; }
    float preferredHeight { get; }
    int layoutPriority { get; }
}
public interface ILayoutIgnorer { bool ignoreLayout { get; } }

[RequireComponent(typeof(RectTransform))]
public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
{
    public virtual bool ignoreLayout { get; set; }
    public virtual float minWidth { get; set; } = -1f;
    public virtual float minHeight { get; set; } = -1f;
    public virtual float preferredWidth { get; set; } = -1f;
    public virtual float preferredHeight { get; set; } = -1f;
    public virtual float flexibleWidth { get; set; } = -1f;
    public virtual float flexibleHeight { get; set; } = -1f;
    public virtual int layoutPriority { get; set; } = 1;
}

[RequireComponent(typeof(RectTransform))]
public abstract class LayoutGroup : UIBehaviour, ILayoutElement
{
    [SerializeField] protected RectOffset m_Padding = new();
    public RectOffset padding { get => m_Padding; set => m_Padding = value ?? new RectOffset(); }
    public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
    internal abstract float Total(int axis, Func<RectTransform, int, float> child);
    /// <summary>
    /// These read the children anew on every call, while Unity's layout groups return totals cached
    /// at the last layout rebuild.
    /// </summary>
    public virtual float minWidth => Total(0, LayoutUtility.GetMinSize);
    public virtual float preferredWidth => Total(0, LayoutUtility.GetPreferredSize);
    public virtual float minHeight => Total(1, LayoutUtility.GetMinSize);
    public virtual float preferredHeight => Total(1, LayoutUtility.GetPreferredSize);
    public virtual int layoutPriority => 0;
    internal int ChildCount { get { int n = 0; foreach (Transform t in transform) if (LayoutUtility.InLayout(t)) n++; return n; } }
}

public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
{
    public float spacing { get; set; }
    public bool childForceExpandWidth { get; set; } = true;
    public bool childForceExpandHeight { get; set; } = true;
    public bool childControlWidth { get; set; } = true;
    public bool childControlHeight { get; set; } = true;
    internal abstract bool IsVertical { get; }
    internal override float Total(int axis, Func<RectTransform, int, float> size)
    {
        bool along = IsVertical == (axis == 1), control = axis == 0 ? childControlWidth : childControlHeight;
        float total = 0f; int n = 0;
        foreach (Transform t in transform) {
            if (!LayoutUtility.InLayout(t)) continue;
            var rt = (RectTransform)t;
            float s = control ? size(rt, axis) : rt.sizeDelta[axis];
            total = along ? total + s : Mathf.Max(total, s);
            n++;
        }
        if (along && n > 1) total += spacing * (n - 1);
        return total + (axis == 0 ? padding.horizontal : padding.vertical);
    }
}
public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool IsVertical => false; }
public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool IsVertical => true; }

public class GridLayoutGroup : LayoutGroup
{
    public enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
    public enum Axis { Horizontal = 0, Vertical = 1 }
    public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }
    int m_ConstraintCount = 2;
    public Corner startCorner { get; set; } = Corner.UpperLeft;
    public Axis startAxis { get; set; } = Axis.Horizontal;
    public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
    public Vector2 spacing { get; set; } = Vector2.zero;
    public Constraint constraint { get; set; } = Constraint.Flexible;
    public int constraintCount { get => m_ConstraintCount; set => m_ConstraintCount = Math.Max(1, value); }
    /// <summary>
    /// The size argument is ignored, so min and preferred sizes match here, while Unity's Flexible
    /// min width is one column and its FixedColumnCount width always uses constraintCount columns.
    /// Example: FixedColumnCount 3, two children, cell 100, spacing 0: here cols is 3 and cells is
    /// Min(3, 2) = 2, so the width is 200 plus padding, where Unity gives 300.
    /// </summary>
    internal override float Total(int axis, Func<RectTransform, int, float> size)
    {
        int n = ChildCount;
        int cols = constraint == Constraint.FixedColumnCount ? m_ConstraintCount
            : constraint == Constraint.FixedRowCount ? Mathf.CeilToInt(n / (float)m_ConstraintCount) : Mathf.CeilToInt(Mathf.Sqrt(n));
        int cells = axis == 0 ? Math.Min(cols, n) : (cols > 0 ? Mathf.CeilToInt(n / (float)cols) : 0);
        float pad = axis == 0 ? padding.horizontal : padding.vertical;
        return cells == 0 ? pad : pad + cells * cellSize[axis] + (cells - 1) * spacing[axis];
    }
}

/// <summary>
/// Setting horizontalFit or verticalFit changes nothing here, while Unity's ContentSizeFitter
/// resizes its own RectTransform to the chosen size.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class ContentSizeFitter : UIBehaviour
{
    public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }
    public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;
    public FitMode verticalFit { get; set; } = FitMode.Unconstrained;
}

public static class LayoutUtility
{
    internal static bool InLayout(Transform t)
    {
        if (!(t is RectTransform) || !t.gameObject.activeInHierarchy) return false;
        foreach (var ig in t.GetComponents<ILayoutIgnorer>()) if (ig.ignoreLayout && (!(ig is Behaviour b) || b.isActiveAndEnabled)) return false;
        return true;
    }
    public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
    public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
    public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0f);
    public static float GetPreferredWidth(RectTransform rect) => Mathf.Max(GetMinWidth(rect), GetLayoutProperty(rect, e => e.preferredWidth, 0f));
    public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0f);
    public static float GetPreferredHeight(RectTransform rect) => Mathf.Max(GetMinHeight(rect), GetLayoutProperty(rect, e => e.preferredHeight, 0f));
    // uGUI's rule: the highest layoutPriority with a non-negative value wins; ties take the largest.
    public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue)
    {
        if (rect == null) return 0f;
        float value = defaultValue;
        int maxPriority = int.MinValue;
        foreach (var e in rect.GetComponents<ILayoutElement>()) {
            if (e is Behaviour b && !b.isActiveAndEnabled) continue;
            int priority = e.layoutPriority;
            if (priority < maxPriority) continue;
            float prop = property(e);
            if (prop < 0f) continue;
            if (priority > maxPriority) { value = prop; maxPriority = priority; }
            else if (prop > value) value = prop;
        }
        return value;
    }
}

// Layout is not computed in this stand-in; rebuild requests are accepted and do nothing.
public static class LayoutRebuilder
{
    public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
}
