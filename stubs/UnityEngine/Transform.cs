// Plain stand-in of Unity's Transform and RectTransform for building and running the plug-in
// off the game. RectTransform.rect is a plain layout calculation: parent rect size times the
// anchor span plus sizeDelta; a root Canvas takes the Screen size divided by its scale factor.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable {
    internal Transform m_Parent;
    internal readonly List<Transform> m_Children = new();
    internal Vector3 m_LocalPosition = Vector3.zero;
    internal Quaternion m_LocalRotation = Quaternion.identity;
    internal Vector3 m_LocalScale = Vector3.one;

    internal Transform() { }

    internal virtual void CopyDataFrom(Transform src) {
        m_LocalPosition = src.m_LocalPosition; m_LocalRotation = src.m_LocalRotation; m_LocalScale = src.m_LocalScale;
    }
    internal void TakeHierarchyFrom(Transform old) {
        CopyDataFrom(old);
        m_Parent = old.m_Parent;
        if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(old)] = this;
        m_Children.AddRange(old.m_Children);
        foreach (var c in m_Children) c.m_Parent = this;
        old.m_Children.Clear();
    }

    public Transform parent { get => m_Parent; set => SetParent(value, true); }
    public int childCount => m_Children.Count;
    public Transform GetChild(int index) {
        if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
        return m_Children[index];
    }
    /// <summary>
    /// Enumerates a copy of the child list, so reparenting or removing children inside a foreach
    /// does not shift the loop, unlike Unity, whose enumerator walks the live children by index and
    /// can skip one.
    /// </summary>
    public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

    public void SetParent(Transform p, bool worldPositionStays) {
        if (p == m_Parent) return;
        if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot parent a Transform to itself or a child of it."); return; }
        var go = m_GameObject;
        bool was = go.activeInHierarchy;
        Vector3 wp = position; Quaternion wr = rotation;
        if (m_Parent != null) m_Parent.m_Children.Remove(this); else Engine.RemoveRoot(go);
        m_Parent = p;
        if (p != null) { p.m_Children.Add(this); go.SetSceneRecursive(p.m_GameObject.m_SceneHandle); }
        else Engine.AddRoot(go);
        // Only world position and rotation are kept; local scale is left as it was, unlike Unity,
        // which also adjusts local scale so the world scale stays the same.
        if (worldPositionStays) { position = wp; rotation = wr; }
        bool now = go.activeInHierarchy;
        if (was != now) Engine.ActivationChanged(go, now);
    }

    public bool IsChildOf(Transform parent) {
        for (var t = this; t != null; t = t.m_Parent) if (t == parent) return true;
        return false;
    }

    public Transform Find(string n) {
        if (n == null) return null;
        var parts = n.Split('/');
        var cur = this;
        foreach (var part in parts) {
            Transform next = null;
            foreach (var c in cur.m_Children) if (c.name == part) { next = c; break; }
            if (next == null) return null;
            cur = next;
        }
        return cur;
    }

    public void SetSiblingIndex(int index) {
        var list = m_Parent?.m_Children;
        if (list == null) { Engine.MoveRoot(m_GameObject, index); return; }
        list.Remove(this);
        list.Insert(Mathf.Clamp(index, 0, list.Count), this);
    }
    public void SetAsFirstSibling() => SetSiblingIndex(0);
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    // ---- spatial
    public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
    public Vector3 position {
        get => m_Parent != null ? m_Parent.TransformPoint(m_LocalPosition) : m_LocalPosition;
        set => m_LocalPosition = m_Parent != null ? m_Parent.InverseTransformPoint(value) : value;
    }
    public Quaternion rotation {
        get => m_Parent != null ? m_Parent.rotation * m_LocalRotation : m_LocalRotation;
        set => m_LocalRotation = m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * value : value;
    }
    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 TransformPoint(Vector3 p) {
        var local = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
        return m_Parent != null ? m_Parent.TransformPoint(local) : local;
    }
    public Vector3 InverseTransformPoint(Vector3 p) {
        var inParent = m_Parent != null ? m_Parent.InverseTransformPoint(p) : p;
        return Vector3.Scale(Inv(m_LocalScale), Quaternion.Inverse(m_LocalRotation) * (inParent - m_LocalPosition));
    }
    public Vector3 TransformVector(Vector3 v) {
        var local = m_LocalRotation * Vector3.Scale(m_LocalScale, v);
        return m_Parent != null ? m_Parent.TransformVector(local) : local;
    }
    static Vector3 Inv(Vector3 s) => new Vector3(s.x == 0 ? 0 : 1 / s.x, s.y == 0 ? 0 : 1 / s.y, s.z == 0 ? 0 : 1 / s.z);
}

public sealed class RectTransform : Transform {
    public enum Axis { Horizontal = 0, Vertical = 1 }

    Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
    Vector2 m_Pivot = new Vector2(0.5f, 0.5f), m_SizeDelta = new Vector2(100f, 100f), m_AnchoredPosition;

    internal override void CopyDataFrom(Transform src) {
        base.CopyDataFrom(src);
        if (src is RectTransform r) {
            m_AnchorMin = r.m_AnchorMin; m_AnchorMax = r.m_AnchorMax; m_Pivot = r.m_Pivot;
            m_SizeDelta = r.m_SizeDelta; m_AnchoredPosition = r.m_AnchoredPosition;
        }
    }

    public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
    public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
    public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
    public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
    /// <summary>
    /// anchoredPosition is stored apart from localPosition, so setting one leaves the other and
    /// position unchanged, unlike Unity, where both describe the same placement and change
    /// together.
    /// </summary>
    public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
    public Vector2 offsetMin {
        get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
        set {
            Vector2 offset = value - offsetMin;
            m_SizeDelta -= offset;
            m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
        }
    }
    public Vector2 offsetMax {
        get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
        set {
            Vector2 offset = value - offsetMax;
            m_SizeDelta += offset;
            m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
        }
    }

    internal Vector2 ParentSize {
        get {
            if (m_Parent is RectTransform p) return p.rect.size;
            return Vector2.zero;
        }
    }

    // Local rect: root canvases are Screen size / scaleFactor, others follow parent and anchors.
    public Rect rect {
        get {
            Vector2 size;
            var canvas = m_GameObject != null ? m_GameObject.GetComponent<Canvas>() : null;
            if (canvas != null && canvas.isRootCanvas && canvas.renderMode != RenderMode.WorldSpace) {
                float s = Mathf.Max(0.0001f, canvas.scaleFactor);
                size = new Vector2(Screen.width / s, Screen.height / s);
            }
            else size = Vector2.Scale(ParentSize, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
            return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
        }
    }

    // Position of this rect's pivot in the parent's local space.
    internal Vector2 PivotInParent {
        get {
            if (!(m_Parent is RectTransform p)) return m_AnchoredPosition;
            Rect pr = p.rect;
            Vector2 anchorRef = new Vector2(
                pr.xMin + pr.width * Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x),
                pr.yMin + pr.height * Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
            return anchorRef + m_AnchoredPosition;
        }
    }

    public void SetSizeWithCurrentAnchors(Axis axis, float size) {
        int i = (int)axis;
        Vector2 sd = m_SizeDelta;
        sd[i] = size - ParentSize[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
        m_SizeDelta = sd;
    }

}
