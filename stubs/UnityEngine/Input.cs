// Plain stand-in of Unity's Time, Screen, Cursor, Input and KeyCode for building and running
// the plug-in off the game. Input is fed by the host (see the "host" members on Input).
using System.Collections.Generic;

namespace UnityEngine;

public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Quote = 39, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47, Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57, Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96, A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122, Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281, F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329 }

public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

public static class Time {
    public static float time { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float deltaTime { get; private set; }
    // Simulated: advances by the unscaled frame delta (no wall clock).
    public static float realtimeSinceStartup { get; private set; }
    public static int frameCount { get; private set; }

    internal static void Advance(float dt) {
        frameCount++;
        deltaTime = dt;
        time += deltaTime;
        unscaledTime += dt;
        realtimeSinceStartup += dt;
    }
    internal static void ResetState() {
        time = unscaledTime = deltaTime = realtimeSinceStartup = 0f;
        frameCount = 0;
    }
}

public static class Screen {
    public static int width { get; private set; } = 1920;
    public static int height { get; private set; } = 1080;
    internal static void ResetState() { width = 1920; height = 1080; }
}

public static class Cursor {
    public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    public static bool visible { get; set; } = true;
}

public static class Input {
    static readonly HashSet<KeyCode> s_Queued = new();
    static HashSet<KeyCode> s_Now = new(), s_Prev = new HashSet<KeyCode>();

    // ---- host side (not Unity API)
    // Host: these keys are held during the next frame only (GetKey and GetKeyDown true
    // then). Mouse buttons are KeyCode.Mouse0..Mouse6.
    public static void QueueKeys(params KeyCode[] keys) { foreach (var k in keys) s_Queued.Add(k); }

    internal static void BeginFrame() {
        s_Prev = s_Now;
        s_Now = new HashSet<KeyCode>(s_Queued);
        s_Queued.Clear();
    }
    internal static void ResetState() {
        s_Queued.Clear(); s_Now = new HashSet<KeyCode>(); s_Prev = new HashSet<KeyCode>();
    }

    // ---- Unity API
    public static bool GetKey(KeyCode key) => s_Now.Contains(key);
    public static bool GetKeyDown(KeyCode key) => s_Now.Contains(key) && !s_Prev.Contains(key);
}
