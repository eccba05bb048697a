// Plain stand-in of Unity's Time, Screen, Cursor, Input and KeyCode for building and running
// the plug-in off the game. Input is fed by the host (see the "host" members on Input).
using System.Collections.Generic;

namespace UnityEngine;

public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Quote = 39, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47, Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57, Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96, A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122, Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281, F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329 }

public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

public static class Time {
    static float s_TimeScale = 1f;
    public static float time { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static float timeSinceLevelLoad { get; private set; }
    // Simulated: advances by the unscaled frame delta (no wall clock).
    public static float realtimeSinceStartup { get; private set; }
    public static int frameCount { get; private set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float timeScale { get => s_TimeScale; set => s_TimeScale = value < 0f ? 0f : value; }

    internal static void Advance(float dt) {
        frameCount++;
        unscaledDeltaTime = dt;
        deltaTime = dt * s_TimeScale;
        time += deltaTime;
        timeSinceLevelLoad += deltaTime;
        unscaledTime += dt;
        realtimeSinceStartup += dt;
    }
    internal static void LevelLoaded() => timeSinceLevelLoad = 0f;
    internal static void ResetState() {
        s_TimeScale = 1f; time = unscaledTime = deltaTime = unscaledDeltaTime = timeSinceLevelLoad = realtimeSinceStartup = 0f;
        frameCount = 0;
    }
}

public static class Screen {
    public static int width { get; private set; } = 1920;
    public static int height { get; private set; } = 1080;
    public static bool fullScreen { get; set; } = true;
    public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    // Changes the simulated screen size (the host uses this too).
    public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
    public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode; }
    internal static void ResetState() { width = 1920; height = 1080; fullScreen = true; fullScreenMode = FullScreenMode.FullScreenWindow; }
}

public static class Cursor {
    public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    public static bool visible { get; set; } = true;
}

public static class Input {
    static readonly HashSet<KeyCode> s_Queued = new(), s_Held = new HashSet<KeyCode>();
    static HashSet<KeyCode> s_Now = new(), s_Prev = new HashSet<KeyCode>();
    static Vector2 s_QueuedScroll;

    // ---- host side (not Unity API)
    // Host: these keys are held during the next frame only (GetKey and GetKeyDown true
    // then, GetKeyUp true the frame after). Mouse buttons are KeyCode.Mouse0..Mouse6.
    public static void QueueKeys(params KeyCode[] keys) { foreach (var k in keys) s_Queued.Add(k); }
    // Host: hold or release a key across frames, starting with the next frame.
    public static void SetKeyHeld(KeyCode key, bool held) { if (held) s_Held.Add(key); else s_Held.Remove(key); }
    // Host: pointer position in screen pixels (origin bottom-left).
    public static void SetMousePosition(Vector3 position) => mousePosition = position;
    // Host: wheel delta reported by mouseScrollDelta during the next frame.
    public static void QueueScroll(Vector2 delta) => s_QueuedScroll += delta;

    internal static void BeginFrame() {
        s_Prev = s_Now;
        s_Now = new HashSet<KeyCode>(s_Held);
        s_Now.UnionWith(s_Queued);
        s_Queued.Clear();
        mouseScrollDelta = s_QueuedScroll;
        s_QueuedScroll = Vector2.zero;
    }
    internal static void ResetState() {
        s_Queued.Clear(); s_Held.Clear(); s_Now = new HashSet<KeyCode>(); s_Prev = new HashSet<KeyCode>();
        s_QueuedScroll = Vector2.zero; mouseScrollDelta = Vector2.zero; mousePosition = Vector3.zero;
    }

    // ---- Unity API
    public static bool GetKey(KeyCode key) => s_Now.Contains(key);
    public static bool GetKeyDown(KeyCode key) => s_Now.Contains(key) && !s_Prev.Contains(key);
    public static bool GetKeyUp(KeyCode key) => !s_Now.Contains(key) && s_Prev.Contains(key);
    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    public static bool anyKey => s_Now.Count > 0;
    public static bool anyKeyDown { get { foreach (var k in s_Now) if (!s_Prev.Contains(k)) return true; return false; } }
    public static Vector3 mousePosition { get; private set; }
    public static Vector2 mouseScrollDelta { get; private set; }
}
