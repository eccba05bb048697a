// Plain stand-in of Unity's UnityEngine.Events (UnityEvent, UnityAction) for building and running
// the plug-in off the game. Only runtime listeners; listener exceptions propagate.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);
public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

// Runtime listeners only (no persistent ones). Listener exceptions propagate.
[Serializable]
public abstract class UnityEventBase {
    internal readonly List<Delegate> m_Calls = new();
    public void RemoveAllListeners() => m_Calls.Clear();
    internal void Add(Delegate d) { if (d != null) m_Calls.Add(d); }
    internal Delegate[] Snapshot() => m_Calls.ToArray();
}

[Serializable]
public class UnityEvent : UnityEventBase {
    public void AddListener(UnityAction call) => Add(call);
    public void Invoke() { foreach (UnityAction d in Snapshot()) d(); }
}
[Serializable]
public class UnityEvent<T0> : UnityEventBase {
    public void AddListener(UnityAction<T0> call) => Add(call);
    public void Invoke(T0 arg0) { foreach (UnityAction<T0> d in Snapshot()) d(arg0); }
}
