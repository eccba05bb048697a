// Plain stand-in of Unity's SceneManagement and Events (Scene, SceneManager, UnityEvent,
// UnityAction) for building and running the plug-in off the game. LoadScene works at once:
// it destroys every root GameObject outside the DontDestroyOnLoad scene, then raises
// sceneUnloaded, activeSceneChanged and sceneLoaded. The first scene is "Main", build index 0;
// a name loaded for the first time is given the next build index.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement;

public enum LoadSceneMode { Single = 0, Additive = 1 }

public struct Scene : IEquatable<Scene> {
    readonly int m_Handle;
    internal Scene(int handle) { m_Handle = handle; }
    public int handle => m_Handle;
    public string name => SceneManager.Data(m_Handle)?.Name;
    public int buildIndex => SceneManager.Data(m_Handle)?.BuildIndex ?? -1;
    public bool isLoaded => SceneManager.Data(m_Handle)?.Loaded ?? false;
    public bool IsValid() => SceneManager.Data(m_Handle) != null;
    public GameObject[] GetRootGameObjects() { var h = m_Handle; return new List<GameObject>(Engine.RootObjects).FindAll(g => g.m_SceneHandle == h).ToArray(); }
    public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
    public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    public bool Equals(Scene o) => m_Handle == o.m_Handle;
    public override bool Equals(object o) => o is Scene s && Equals(s);
    public override int GetHashCode() => m_Handle;
}

public static class SceneManager {
    internal sealed class SceneData { public string Name; public int BuildIndex; public bool Loaded; }
    static readonly Dictionary<int, SceneData> s_Scenes = new();
    static readonly List<string> s_BuildNames = new();
    static int s_NextHandle;
    internal static int ActiveHandle { get; private set; }
    internal static int DontDestroyOnLoadHandle { get; private set; }

    public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
    public static event UnityAction<Scene> sceneUnloaded;
    public static event UnityAction<Scene, Scene> activeSceneChanged;

    static SceneManager() { ResetState(); }

    internal static SceneData Data(int handle) => s_Scenes.TryGetValue(handle, out var d) ? d : null;
    internal static void ResetState() {
        sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null;
        s_Scenes.Clear(); s_BuildNames.Clear();
        s_NextHandle = 0;
        DontDestroyOnLoadHandle = NewScene("DontDestroyOnLoad", -1);
        s_BuildNames.Add("Main");
        ActiveHandle = NewScene("Main", 0);
    }
    static int NewScene(string name, int buildIndex) {
        int h = ++s_NextHandle;
        s_Scenes[h] = new SceneData { Name = name, BuildIndex = buildIndex, Loaded = true };
        return h;
    }

    public static Scene GetActiveScene() => new Scene(ActiveHandle);
    public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
    public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) {
        if (sceneBuildIndex < 0 || sceneBuildIndex >= s_BuildNames.Count) {
            Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings.");
            return;
        }
        LoadScene(s_BuildNames[sceneBuildIndex], mode);
    }
    public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
    public static void LoadScene(string sceneName, LoadSceneMode mode) {
        int index = s_BuildNames.IndexOf(sceneName);
        if (index < 0) { s_BuildNames.Add(sceneName); index = s_BuildNames.Count - 1; }
        var old = GetActiveScene();
        if (mode == LoadSceneMode.Single) {
            foreach (var go in Engine.RootObjects)
                if (go.m_SceneHandle != DontDestroyOnLoadHandle) Engine.DestroyNow(go);
            foreach (var kv in s_Scenes) {
                if (kv.Key == DontDestroyOnLoadHandle || !kv.Value.Loaded) continue;
                kv.Value.Loaded = false;
                sceneUnloaded?.Invoke(new Scene(kv.Key));
            }
        }
        var scene = new Scene(NewScene(sceneName, index));
        if (mode == LoadSceneMode.Single) {
            ActiveHandle = scene.handle;
            Time.LevelLoaded();
            activeSceneChanged?.Invoke(old, scene);
        }
        sceneLoaded?.Invoke(scene, mode);
    }
}
