// Plain stand-in of Unity's SceneManagement (Scene, SceneManager) for building and running the
// plug-in off the game. LoadScene works at once: it destroys every root GameObject outside the
// DontDestroyOnLoad scene, then raises sceneLoaded.
using System;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement;

public enum LoadSceneMode { Single = 0, Additive = 1 }

public struct Scene : IEquatable<Scene> {
    readonly int m_Handle;
    internal Scene(int handle) { m_Handle = handle; }
    public int handle => m_Handle;
    public bool Equals(Scene o) => m_Handle == o.m_Handle;
    public override bool Equals(object o) => o is Scene s && Equals(s);
    public override int GetHashCode() => m_Handle;
}

public static class SceneManager {
    static int s_NextHandle;
    internal static int ActiveHandle { get; private set; }
    internal static int DontDestroyOnLoadHandle { get; private set; }

    public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

    static SceneManager() { ResetState(); }

    internal static void ResetState() {
        sceneLoaded = null;
        s_NextHandle = 0;
        DontDestroyOnLoadHandle = NewScene();
        ActiveHandle = NewScene();
    }
    static int NewScene() => ++s_NextHandle;

    public static Scene GetActiveScene() => new Scene(ActiveHandle);
    public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
    /// <summary>
    /// sceneName is ignored and the scene is made and reported at once, unlike Unity, which looks
    /// the name up in the build's scene list and finishes loading on the next frame.
    /// </summary>
    public static void LoadScene(string sceneName, LoadSceneMode mode) {
        if (mode == LoadSceneMode.Single) {
            foreach (var go in Engine.RootObjects)
                if (go.m_SceneHandle != DontDestroyOnLoadHandle) Engine.DestroyNow(go);
        }
        var scene = new Scene(NewScene());
        if (mode == LoadSceneMode.Single) {
            ActiveHandle = scene.handle;
        }
        sceneLoaded?.Invoke(scene, mode);
    }
}
