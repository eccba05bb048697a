// Plain stand-in of Unity's player loop for building and running the plug-in off the game.
// Engine is NOT Unity API: it is how a host drives this stand-in.
//   RunFrame(dt = 1/60): Time advances (frameCount++ first, as in Unity), queued Input applies,
//     Start (behaviours not yet started), Update, coroutines, LateUpdate, WaitForEndOfFrame
//     coroutines, then queued Destroys. RunFor(seconds, dt).
//   Quit(): OnApplicationQuit, Application.quitting, then every object is destroyed
//     (OnDisable/OnDestroy); RunFrame does nothing afterwards until Reset().
//   Reset(): destroys everything at once WITH OnDisable/OnDestroy, then resets Time, Input,
//     Screen, Cursor, scenes; SceneManager events and Application.quitting lose subscribers.
//   RootObjects: live root GameObjects of all scenes (DontDestroyOnLoad too), in sibling order.
// Object.Destroy between frames takes effect at the end of the next RunFrame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public static class Engine {
    static readonly SortedDictionary<int, Object> s_Objects = new();
    static readonly List<GameObject> s_Roots = new();
    static readonly List<MonoBehaviour> s_Behaviours = new();
    static readonly List<Coroutine> s_Coroutines = new();
    static readonly List<KeyValuePair<Object, float>> s_DestroyQueue = new();
    static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new();
    static bool s_Quit;

    // Live root GameObjects of every scene, in creation / sibling order.
    public static GameObject[] RootObjects => s_Roots.ToArray();

    /// <summary>
    /// Only Start, Update and LateUpdate are sent each frame. FixedUpdate, OnGUI and the physics
    /// and rendering callbacks of Unity's player loop are never called in this stub.
    /// </summary>
    public static void RunFrame(float deltaTime = 1f / 60f) {
        if (s_Quit) return;
        Time.Advance(deltaTime);
        Input.BeginFrame();
        foreach (var mb in s_Behaviours.ToArray())
            if (!mb.m_Destroyed && !mb.m_Started && mb.isActiveAndEnabled) { mb.m_Started = true; Send(mb, "Start"); }
        Broadcast("Update");
        RunCoroutines(false);
        Broadcast("LateUpdate");
        RunCoroutines(true);
        ProcessDestroyQueue();
    }
    // Runs frames of deltaTime until at least the given unscaled seconds have passed.
    public static void RunFor(float seconds, float deltaTime = 1f / 60f) {
        float end = Time.unscaledTime + seconds - 1e-5f;
        do RunFrame(deltaTime); while (Time.unscaledTime < end && !s_Quit);
    }

    public static void Quit() {
        if (s_Quit) return;
        foreach (var mb in s_Behaviours.ToArray())
            if (!mb.m_Destroyed && mb.gameObject != null && mb.gameObject.activeInHierarchy) Send(mb, "OnApplicationQuit");
        Application.RaiseQuitting();
        DestroyAll();
        s_Quit = true;
    }

    public static void Reset() {
        DestroyAll();
        s_Objects.Clear(); s_Roots.Clear(); s_Behaviours.Clear(); s_Coroutines.Clear(); s_DestroyQueue.Clear();
        s_Quit = false;
        Time.ResetState();
        Input.ResetState();
        Screen.ResetState();
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        SceneManager.ResetState();
        Application.ClearQuitting();
        EventSystems.EventSystem.ResetState();
    }

    static void DestroyAll() {
        foreach (var go in s_Roots.ToArray()) DestroyNow(go);
        foreach (var o in LiveObjects()) DestroyNow(o);
        s_DestroyQueue.Clear();
    }

    // ------------------------------------------------------------ registry

    internal static void Register(Object o) => s_Objects[o.m_InstanceID] = o;
    internal static void Unregister(Object o) => s_Objects.Remove(o.m_InstanceID);
    internal static List<Object> LiveObjects() => new List<Object>(s_Objects.Values);
    internal static void AddRoot(GameObject go) { if (!s_Roots.Contains(go)) s_Roots.Add(go); }
    internal static void RemoveRoot(GameObject go) => s_Roots.Remove(go);
    internal static void MoveRoot(GameObject go, int index) {
        if (!s_Roots.Remove(go)) return;
        s_Roots.Insert(Mathf.Clamp(index, 0, s_Roots.Count), go);
    }

    // ------------------------------------------------------------ messages

    static MethodInfo Message(Type type, string name) {
        if (s_Messages.TryGetValue((type, name), out var m)) return m;
        for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
            m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        s_Messages[(type, name)] = m;
        return m;
    }

    static void Send(MonoBehaviour mb, string name) {
        var m = Message(mb.GetType(), name);
        if (m == null) return;
        try {
            object r = m.Invoke(mb, null);
            // A message method that returns IEnumerator runs as a coroutine whatever its name,
            // Update included. Unity logs an error for an Update coroutine and accepts coroutines
            // only for Start and a few event messages.
            if (r is IEnumerator e && !mb.m_Destroyed && mb.gameObject.activeInHierarchy) StartCoroutine(mb, e);
        }
        catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
    }

    static void Broadcast(string name) {
        foreach (var mb in s_Behaviours.ToArray())
            if (!mb.m_Destroyed && mb.m_Started && mb.isActiveAndEnabled) Send(mb, name);
    }

    internal static void ComponentAdded(Component c) {
        if (!(c is MonoBehaviour mb)) return;
        s_Behaviours.Add(mb);
        var go = c.gameObject;
        if (!go.activeInHierarchy) return;
        Awake(mb);
        if (!mb.m_Destroyed && mb.m_Enabled && go.activeInHierarchy) CallEnable(mb);
    }

    static void Awake(MonoBehaviour mb) { mb.m_Awakened = true; Send(mb, "Awake"); }
    internal static void CallEnable(MonoBehaviour mb) {
        if (mb.m_EnableState || mb.m_Destroyed) return;
        mb.m_EnableState = true;
        Send(mb, "OnEnable");
    }
    internal static void CallDisable(MonoBehaviour mb) {
        if (!mb.m_EnableState) return;
        mb.m_EnableState = false;
        Send(mb, "OnDisable");
    }

    // go (whose state just changed) and its descendants whose own activeSelf is true.
    static void CollectActive(GameObject go, List<GameObject> into) {
        into.Add(go);
        foreach (var c in go.m_Transform.m_Children.ToArray()) if (c.m_GameObject.m_ActiveSelf) CollectActive(c.m_GameObject, into);
    }
    static void CollectAll(GameObject go, List<GameObject> into) {
        into.Add(go);
        foreach (var c in go.m_Transform.m_Children.ToArray()) CollectAll(c.m_GameObject, into);
    }

    internal static void ActivationChanged(GameObject root, bool nowActive) {
        var list = new List<GameObject>();
        CollectActive(root, list);
        foreach (var go in list) {
            foreach (var c in go.m_Components.ToArray()) {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed) continue;
                if (nowActive) {
                    if (!go.activeInHierarchy) break;
                    if (!mb.m_Awakened) Awake(mb);
                    if (mb.m_Enabled && go.activeInHierarchy) CallEnable(mb);
                }
                else {
                    if (go.activeInHierarchy) break;
                    CallDisable(mb);
                    mb.StopAllCoroutines();
                }
            }
        }
    }

    // ------------------------------------------------------------ coroutines

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
        var c = new Coroutine { m_Owner = owner };
        c.m_Stack.Push(routine);
        owner.m_Coroutines.Add(c);
        s_Coroutines.Add(c);
        c.Step();
        return c;
    }

    static void RunCoroutines(bool endOfFrame) {
        foreach (var c in s_Coroutines.ToArray()) {
            if (!c.Ready(endOfFrame)) continue;
            var o = c.m_Owner;
            if (o == null || o.m_Destroyed || !o.gameObject.activeInHierarchy) { c.Stop(); continue; }
            c.Step();
        }
        s_Coroutines.RemoveAll(c => c.m_Done);
    }

    // ------------------------------------------------------------ destruction

    internal static void QueueDestroy(Object obj, float delay)
        => s_DestroyQueue.Add(new KeyValuePair<Object, float>(obj, delay > 0f ? Time.time + delay : float.NegativeInfinity));

    static void ProcessDestroyQueue() {
        for (int pass = 0; pass < 8; pass++) {
            var due = s_DestroyQueue.FindAll(p => p.Value <= Time.time);
            if (due.Count == 0) return;
            s_DestroyQueue.RemoveAll(p => p.Value <= Time.time);
            foreach (var p in due) DestroyNow(p.Key);
        }
    }

    internal static void DestroyNow(Object obj) {
        if ((object)obj == null || obj.m_Destroyed) return;
        switch (obj) {
            case GameObject go: DestroyGameObject(go); break;
            case Transform t:
                if (t.gameObject == null || t.gameObject.m_Destroying) break;
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                break;
            case Component c: DestroyComponent(c); break;
            // Other Objects, such as ScriptableObjects, are only marked destroyed and
            // unregistered. They get none of the OnDisable or OnDestroy calls that Unity sends
            // them.
            default: obj.m_Destroyed = true; Unregister(obj); break;
        }
    }

    static void DestroyComponent(Component c) {
        if (c is MonoBehaviour mb) {
            CallDisable(mb);
            mb.StopAllCoroutines();
            if (mb.m_Awakened && !mb.m_Destroyed) Send(mb, "OnDestroy");
            s_Behaviours.Remove(mb);
        }
        c.gameObject?.m_Components.Remove(c);
        c.m_Destroyed = true;
        Unregister(c);
    }

    static void DestroyGameObject(GameObject root) {
        if (root.m_Destroying) return;
        var list = new List<GameObject>();
        CollectAll(root, list);
        foreach (var go in list) go.m_Destroying = true;
        foreach (var go in list)
            foreach (var c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb) { CallDisable(mb); mb.StopAllCoroutines(); }
        foreach (var go in list)
            foreach (var c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb && mb.m_Awakened && !mb.m_Destroyed) Send(mb, "OnDestroy");
        var parent = root.m_Transform.m_Parent;
        if (parent != null) parent.m_Children.Remove(root.m_Transform); else RemoveRoot(root);
        foreach (var go in list) {
            foreach (var c in go.m_Components.ToArray()) {
                if (c is MonoBehaviour mb) s_Behaviours.Remove(mb);
                c.m_Destroyed = true;
                Unregister(c);
            }
            go.m_Destroyed = true;
            Unregister(go);
            RemoveRoot(go);
        }
    }

    // ------------------------------------------------------------ instantiation

    static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation) {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
        if (srcGo == null) {
            // This is a shallow MemberwiseClone, so every reference field still points at the
            // original's data. Unity's Instantiate copies the object's serialized data instead.
            var copy = (Object)s_MemberwiseClone.Invoke(original, null);
            copy.m_InstanceID = Object.NextInstanceID();
            copy.m_Name = original.name + "(Clone)";
            Register(copy);
            return copy;
        }
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        GameObject clone = CloneTree(srcGo, null, map);
        foreach (var pair in map) {
            if (!(pair.Key is Component src) || src is Transform) continue;
            var dst = (Component)pair.Value;
            // Every instance field declared below MonoBehaviour, Behaviour or Component is copied,
            // including private fields without SerializeField. Unity's Instantiate copies only
            // serialized fields and leaves the rest to their initializers.
            for (var t = src.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
            if (src is Behaviour b) ((Behaviour)dst).m_Enabled = b.m_Enabled;
        }
        clone.name = srcGo.name + "(Clone)";
        clone.m_ActiveSelf = false;   // silent placement, then activate below
        if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
        if (position.HasValue) clone.transform.position = position.Value;
        if (rotation.HasValue) clone.transform.rotation = rotation.Value;
        if (srcGo.m_ActiveSelf) clone.SetActive(true);
        return original is GameObject ? clone : map[original];
    }

    static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map) {
        var go = new GameObject(src.name) { m_ActiveSelf = parent == null ? false : src.m_ActiveSelf, layer = src.layer, tag = src.tag };
        if (parent != null) {
            RemoveRoot(go);
            go.m_Transform.m_Parent = parent;
            parent.m_Children.Add(go.m_Transform);
            go.m_SceneHandle = parent.m_GameObject.m_SceneHandle;
        }
        map[src] = go;
        foreach (var c in src.m_Components) {
            if (c.m_Destroyed) continue;
            if (c is Transform st) {
                if (st is RectTransform) go.AddComponent(typeof(RectTransform));
                go.m_Transform.CopyDataFrom(st);
                map[st] = go.m_Transform;
                continue;
            }
            var comp = (Component)Activator.CreateInstance(c.GetType(), true);
            comp.m_GameObject = go;
            go.m_Components.Add(comp);
            if (comp is MonoBehaviour mb) s_Behaviours.Add(mb);
            map[c] = comp;
        }
        foreach (var child in src.m_Transform.m_Children) CloneTree(child.m_GameObject, go.m_Transform, map);
        return go;
    }

    static object CopyValue(object v, Dictionary<Object, Object> map, int depth) {
        if (v == null) return null;
        if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
        var type = v.GetType();
        if (type.IsPrimitive || type.IsEnum || v is string || v is decimal) return v;
        // Persistent listeners are dropped too, because a new empty event replaces the original.
        // Unity keeps the listeners that were set up in the Inspector.
        if (v is Events.UnityEventBase) return Activator.CreateInstance(type, true); // runtime listeners are not serialized
        if (v is Delegate || depth > 8) return v is Delegate ? null : v;
        if (v is Array arr) {
            var copy = Array.CreateInstance(type.GetElementType(), arr.Length);
            for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map, depth + 1), i);
            return copy;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) {
            var list = (IList)Activator.CreateInstance(type);
            foreach (var item in (IList)v) list.Add(CopyValue(item, map, depth + 1));
            return list;
        }
        if (type.IsValueType || type.IsDefined(typeof(SerializableAttribute), false)) {
            object copy = type.IsValueType ? v : s_MemberwiseClone.Invoke(v, null);
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.FieldType.IsPrimitive) f.SetValue(copy, CopyValue(f.GetValue(v), map, depth + 1));
            return copy;
        }
        return v;
    }
}
