// Plain stand-in of Unity's UnityEngine.EventSystems (EventSystem, event data, handler interfaces,
// UIBehaviour) for building and running the plug-in off the game.
using System.Collections.Generic;

namespace UnityEngine.EventSystems;

public interface IEventSystemHandler { }
public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

public abstract class UIBehaviour : MonoBehaviour {
    protected virtual void Awake() { }
    protected virtual void OnEnable() { }
    protected virtual void Start() { }
    protected virtual void OnDisable() { }
    protected virtual void OnDestroy() { }
    public virtual bool IsActive() => isActiveAndEnabled;
}

public abstract class BaseRaycaster : UIBehaviour { }

/// <summary>
/// Unlike Unity's EventSystem, this one has no Update and runs no input modules, so it sends no
/// pointer, drag or scroll events; only SetSelectedGameObject calls handlers.
/// </summary>
public class EventSystem : UIBehaviour {
    static readonly List<EventSystem> s_Systems = new();
    GameObject m_Selected;
    bool m_Selecting;
    public static EventSystem current {
        get => s_Systems.Count > 0 ? s_Systems[0] : null;
        set { int i = s_Systems.IndexOf(value); if (i > 0) { s_Systems.RemoveAt(i); s_Systems.Insert(0, value); } }
    }
    internal static void ResetState() => s_Systems.Clear();
    public GameObject currentSelectedGameObject => m_Selected ? m_Selected : null;

    public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
    public void SetSelectedGameObject(GameObject selected, BaseEventData pointer) {
        if (m_Selecting) { Debug.LogError("Attempting to select " + selected + " while already selecting an object."); return; }
        if (selected == m_Selected) return;
        m_Selecting = true;
        try {
            if (m_Selected) foreach (var h in m_Selected.GetComponents<IDeselectHandler>()) if (!(h is Behaviour b) || b.isActiveAndEnabled) h.OnDeselect(pointer);
            m_Selected = selected;
            if (selected) foreach (var h in selected.GetComponents<ISelectHandler>()) if (!(h is Behaviour b) || b.isActiveAndEnabled) h.OnSelect(pointer);
        }
        finally { m_Selecting = false; }
    }

    protected override void OnEnable() { if (!s_Systems.Contains(this)) s_Systems.Add(this); }
    protected override void OnDisable() { s_Systems.Remove(this); }
}

public class BaseEventData {
    /// <summary>
    /// The eventSystem argument is dropped here, while Unity's BaseEventData keeps it for its
    /// currentInputModule and selectedObject members.
    /// </summary>
    public BaseEventData(EventSystem eventSystem) { }
}

public class PointerEventData : BaseEventData {
    public enum InputButton { Left = 0, Right = 1, Middle = 2 }
    public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    public Vector2 position { get; set; }
    public Vector2 scrollDelta { get; set; }
    public InputButton button { get; set; } = InputButton.Left;
}
