// Plain stand-in of Unity's core object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, coroutines, Debug, Application) for building and
// running the plug-in off the game. Frames are driven by UnityEngine.Engine (Engine.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public enum FindObjectsInactive { Exclude = 0, Include = 1 }

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public sealed class RequireComponent : Attribute {
    public Type m_Type0, m_Type1, m_Type2;
    /// <summary>
    /// Only the one-type constructor exists in this stub, so m_Type1 and m_Type2 always stay null.
    /// Unity's attribute also has constructors taking two or three required types.
    /// </summary>
    public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
}
[AttributeUsage(AttributeTargets.Class, Inherited = true)] public sealed class DisallowMultipleComponent : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

public class Object {
    static int s_NextId;
    internal int m_InstanceID;
    internal bool m_Destroyed;
    internal string m_Name = string.Empty;

    public Object() {
        m_InstanceID = ++s_NextId;
        Engine.Register(this);
    }
    internal static int NextInstanceID() => ++s_NextId;

    public virtual string name { get => m_Name; set => m_Name = value; }
    public int GetInstanceID() => m_InstanceID;

    public override bool Equals(object other) {
        if (other != null && !(other is Object)) return false;
        return Compare(this, (Object)other);
    }
    public override int GetHashCode() => m_InstanceID;
    public override string ToString() => (m_Destroyed ? "null" : name) + " (" + GetType().FullName + ")";

    static bool Alive(Object o) => (object)o != null && !o.m_Destroyed;
    static bool Compare(Object a, Object b) {
        bool an = !Alive(a), bn = !Alive(b);
        if (an || bn) return an && bn;
        return ReferenceEquals(a, b);
    }
    public static bool operator ==(Object x, Object y) => Compare(x, y);
    public static bool operator !=(Object x, Object y) => !Compare(x, y);
    public static implicit operator bool(Object exists) => Alive(exists);

    // ---- destruction
    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) { if (Alive(obj)) Engine.QueueDestroy(obj, t); }

    public static void DontDestroyOnLoad(Object target) {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        if (go == null) return;
        if (go.transform.parent != null) {
            Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
            return;
        }
        go.SetSceneRecursive(SceneManager.DontDestroyOnLoadHandle);
    }

    // ---- instantiation
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, true, position, rotation);

    // ---- finding
    internal static List<T> FindAll<T>(bool includeInactive) where T : class {
        var result = new List<T>();
        foreach (var o in Engine.LiveObjects()) {
            if (!(o is T t)) continue;
            if (!includeInactive) {
                if (o is GameObject g && !g.activeInHierarchy) continue;
                if (o is Component c && (c.gameObject == null || !c.gameObject.activeInHierarchy)) continue;
            }
            result.Add(t);
        }
        return result;
    }
    public static T FindObjectOfType<T>(bool includeInactive) where T : Object { var l = FindAll<T>(includeInactive); return l.Count > 0 ? l[0] : null; }
    public static T[] FindObjectsOfType<T>() where T : Object => FindAll<T>(false).ToArray();
    public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
}

public class ScriptableObject : Object {
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    /// <summary>
    /// The new instance gets no Awake or OnEnable call here, unlike Unity, which sends both to a
    /// ScriptableObject it creates.
    /// </summary>
    public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
}

public sealed class GameObject : Object {
    internal Transform m_Transform;
    internal readonly List<Component> m_Components = new();
    internal bool m_ActiveSelf = true;
    internal int m_SceneHandle;
    internal bool m_Destroying;

    public GameObject(string name) {
        m_Name = name ?? string.Empty;
        m_SceneHandle = SceneManager.ActiveHandle;
        var t = new Transform { m_GameObject = this };
        m_Transform = t;
        m_Components.Add(t);
        Engine.AddRoot(this);
    }
    public GameObject(string name, params Type[] components) : this(name) { if (components != null) foreach (var c in components) AddComponent(c); }

    public Transform transform => m_Transform;
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => m_ActiveSelf;
    public bool activeInHierarchy {
        get {
            if (m_Destroyed || !m_ActiveSelf) return false;
            var p = m_Transform.m_Parent;
            return p == null || p.m_GameObject.activeInHierarchy;
        }
    }

    public void SetActive(bool value) {
        if (m_Destroyed || m_ActiveSelf == value) return;
        bool was = activeInHierarchy;
        m_ActiveSelf = value;
        bool now = activeInHierarchy;
        if (was != now) Engine.ActivationChanged(this, now);
    }

    internal void SetSceneRecursive(int handle) {
        m_SceneHandle = handle;
        foreach (var c in m_Transform.m_Children) c.m_GameObject.SetSceneRecursive(handle);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType) {
        if (m_Destroyed) throw new MissingReferenceException("The GameObject has been destroyed.");
        if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract) {
            Debug.LogError("AddComponent: '" + componentType + "' is not a non-abstract Component type.");
            return null;
        }
        if (typeof(Transform).IsAssignableFrom(componentType)) {
            if (componentType.IsInstanceOfType(m_Transform)) return m_Transform;
            if (componentType == typeof(RectTransform)) return ReplaceTransformWithRect();
            return null;
        }
        foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                if (req != null && GetComponent(req) == null) AddComponent(req);
        if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null) {
            Debug.LogWarning("Can't add component '" + componentType.Name + "' to " + name + " because it already has one.");
            return null;
        }
        var comp = (Component)Activator.CreateInstance(componentType, true);
        comp.m_GameObject = this;
        m_Components.Add(comp);
        Engine.ComponentAdded(comp);
        return comp;
    }

    RectTransform ReplaceTransformWithRect() {
        var old = m_Transform;
        var rt = new RectTransform { m_GameObject = this };
        rt.TakeHierarchyFrom(old);
        m_Components[m_Components.IndexOf(old)] = rt;
        m_Transform = rt;
        old.m_Destroyed = true;
        Engine.Unregister(old);
        return rt;
    }

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public Component GetComponent(Type type) {
        foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
        return null;
    }
    public T[] GetComponents<T>() { var l = new List<T>(); CollectOwn(l); return l.ToArray(); }
    internal void CollectOwn<T>(List<T> into) { foreach (var c in m_Components) if (!c.m_Destroyed && c is T t) into.Add(t); }

    public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
    public Component GetComponentInChildren(Type type, bool includeInactive) {
        if (includeInactive || activeInHierarchy) {
            var c = GetComponent(type);
            if (c != null) return c;
        }
        foreach (var child in m_Transform.m_Children) {
            var c = child.m_GameObject.GetComponentInChildren(type, includeInactive);
            if (c != null) return c;
        }
        return null;
    }
    public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); CollectChildren(l, includeInactive); return l.ToArray(); }
    internal void CollectChildren<T>(List<T> into, bool includeInactive) {
        if (includeInactive || activeInHierarchy) CollectOwn(into);
        foreach (var child in m_Transform.m_Children) child.m_GameObject.CollectChildren(into, includeInactive);
    }

    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
    public Component GetComponentInParent(Type type, bool includeInactive) {
        for (var t = m_Transform; t != null; t = t.m_Parent) {
            if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
            var c = t.m_GameObject.GetComponent(type);
            if (c != null) return c;
        }
        return null;
    }
}

public class Component : Object {
    internal GameObject m_GameObject;
    public GameObject gameObject => m_GameObject;
    public Transform transform => m_GameObject?.m_Transform;
    public override string name { get => m_GameObject != null ? m_GameObject.name : m_Name; set { if (m_GameObject != null) m_GameObject.name = value; else m_Name = value; } }

    public T GetComponent<T>() => m_GameObject.GetComponent<T>();
    public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component {
    internal bool m_Enabled = true;
    public bool enabled {
        get => m_Enabled;
        set {
            if (m_Enabled == value || m_Destroyed) return;
            m_Enabled = value;
            if (this is MonoBehaviour mb && mb.m_Awakened && m_GameObject != null && m_GameObject.activeInHierarchy) {
                if (value) Engine.CallEnable(mb); else Engine.CallDisable(mb);
            }
        }
    }
    public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour {
    internal bool m_Awakened, m_EnableState, m_Started;
    internal readonly List<Coroutine> m_Coroutines = new();

    public Coroutine StartCoroutine(IEnumerator routine) {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy) {
            Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
            return null;
        }
        return Engine.StartCoroutine(this, routine);
    }
    public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_Owner == this) routine.Stop(); }
    public void StopAllCoroutines() { foreach (var c in m_Coroutines.ToArray()) c.Stop(); }
}

// ------------------------------------------------------------------ coroutines

public class YieldInstruction { }

public sealed class WaitForSeconds : YieldInstruction {
    internal float m_Seconds;
    public WaitForSeconds(float seconds) { m_Seconds = seconds; }
}
public sealed class WaitForEndOfFrame : YieldInstruction { }

public abstract class CustomYieldInstruction : IEnumerator {
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}

public class WaitForSecondsRealtime : CustomYieldInstruction {
    float m_WaitUntilTime = -1f;
    public float waitTime { get; set; }
    public WaitForSecondsRealtime(float time) { waitTime = time; }
    public override bool keepWaiting {
        get {
            if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
            bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
            if (!wait) Reset();
            return wait;
        }
    }
    public override void Reset() { m_WaitUntilTime = -1f; }
}


// A running coroutine; stepped by the Engine frame loop.
public sealed class Coroutine : YieldInstruction {
    internal enum Wait { NextFrame, ScaledTime, EndOfFrame, Routine }
    internal MonoBehaviour m_Owner;
    internal readonly Stack<IEnumerator> m_Stack = new();
    internal bool m_Done;
    internal Wait m_Wait;
    internal int m_YieldFrame;
    internal float m_Until;
    internal Coroutine m_WaitOn;
    internal Coroutine() { }

    internal void Stop() {
        if (m_Done) return;
        m_Done = true;
        m_Stack.Clear();
        m_Owner?.m_Coroutines.Remove(this);
    }

    internal bool Ready(bool endOfFrame) {
        if (m_Done) return false;
        if (endOfFrame) return m_Wait == Wait.EndOfFrame;
        switch (m_Wait) {
            case Wait.NextFrame: return Time.frameCount > m_YieldFrame;
            case Wait.ScaledTime: return Time.frameCount > m_YieldFrame && Time.time >= m_Until;
            case Wait.Routine: return m_WaitOn == null || m_WaitOn.m_Done;
            default: return false;
        }
    }

    // Runs the routine until its next yield (or its end).
    internal void Step() {
        while (!m_Done) {
            if (m_Stack.Count == 0) { Stop(); return; }
            var top = m_Stack.Peek();
            bool moved;
            try { moved = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); Stop(); return; }
            if (m_Done) return;
            if (!moved) { m_Stack.Pop(); continue; }
            object y = top.Current;
            m_YieldFrame = Time.frameCount;
            switch (y) {
                case null: m_Wait = Wait.NextFrame; return;
                case WaitForSeconds w: m_Wait = Wait.ScaledTime; m_Until = Time.time + w.m_Seconds; return;
                case WaitForEndOfFrame _: m_Wait = Wait.EndOfFrame; return;
                case Coroutine c: if (c.m_Done) continue; m_Wait = Wait.Routine; m_WaitOn = c; return;
                case IEnumerator e: m_Stack.Push(e); continue;
                // Any other yielded object resumes the routine on the next frame. Unity instead
                // waits on some objects, such as an AsyncOperation, until they finish.
                default: m_Wait = Wait.NextFrame; return;
            }
        }
    }
}

// ------------------------------------------------------------------ misc services

public class UnityException : Exception { public UnityException(string message) : base(message) { } }
public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }

public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

public static class Debug {
    static void Write(LogType type, string message, string stack = "") {
        if (type == LogType.Log) Console.Out.WriteLine(message);
        else Console.Error.WriteLine((type == LogType.Warning ? "Warning: " : type == LogType.Exception ? "Exception: " : "Error: ") + message);
        Application.RaiseLog(message, stack, type);
    }
    static string Str(object o) => o == null ? "Null" : o.ToString();
    public static void Log(object message) => Write(LogType.Log, Str(message));
    public static void LogWarning(object message) => Write(LogType.Warning, Str(message));
    public static void LogError(object message) => Write(LogType.Error, Str(message));
    public static void LogException(Exception exception) => Write(LogType.Exception, exception?.GetType().Name + ": " + exception?.Message, exception?.StackTrace ?? "");
}

public static class Application {
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    // Raised for every Debug.Log* call (hosts can capture logs here).
    public static event LogCallback logMessageReceived;
    public static event Action quitting;
    internal static void RaiseLog(string c, string s, LogType t) => logMessageReceived?.Invoke(c, s, t);
    internal static void RaiseQuitting() => quitting?.Invoke();
    internal static void ClearQuitting() { quitting = null; }

}
