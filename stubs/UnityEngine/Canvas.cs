// Plain stand-in of Unity's Canvas, CanvasRenderer and CanvasGroup for building and running the
// plug-in off the game. Nothing is rendered.
using System;
using UnityEngine.UI;

namespace UnityEngine;

public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
[Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }
public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }

[RequireComponent(typeof(RectTransform))]
public sealed class Canvas : Behaviour {
    float m_ScaleFactor = 1f;
    public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
    public int sortingOrder { get; set; }
    public float referencePixelsPerUnit { get; set; } = 100f;
    public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
    public bool isRootCanvas { get { var p = transform.parent; return p == null || p.GetComponentInParent<Canvas>(true) == null; } }
    public Canvas rootCanvas { get { Canvas c = this; for (var t = transform.parent; t != null; t = t.parent) { var pc = t.GetComponent<Canvas>(); if (pc != null) c = pc; } return c; } }
    // From an enabled CanvasScaler on a root canvas, else the value set.
    public float scaleFactor {
        get {
            var s = GetComponent<CanvasScaler>();
            if (isRootCanvas && s != null && s.enabled) return s.ComputeScaleFactor();
            return isRootCanvas ? m_ScaleFactor : rootCanvas.scaleFactor;
        }
        set => m_ScaleFactor = value;
    }
    // Nothing is rendered or laid out here; accepted and does nothing.
    public static void ForceUpdateCanvases() { }
}

public sealed class CanvasRenderer : Component { }

public sealed class CanvasGroup : Behaviour {
    public float alpha { get; set; } = 1f;
    public bool interactable { get; set; } = true;
    public bool ignoreParentGroups { get; set; }
}
