// Stand-in for Unity's Input: key, mouse and scroll state that the host sets before each frame.
using System.Collections.Generic;

namespace UnityEngine;

public enum KeyCode
{
    None = 0,
    Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
    Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
    Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
    LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
}

public static class Input
{
    private static readonly HashSet<KeyCode> s_held = new(), s_previous = new(), s_tapped = new();

    // Host-facing: the mouse position in screen pixels (origin bottom left, as in Unity) and this frame's wheel movement.
    public static Vector3 mousePosition { get; set; }
    public static Vector2 mouseScrollDelta { get; set; }
    public static string inputString { get; set; } = "";

    // Host-facing: hold or release a key (mouse buttons are Mouse0..Mouse6).
    public static void SetKey(KeyCode key, bool down)
    {
        if (down) s_held.Add(key); else s_held.Remove(key);
    }

    public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);

    // Host-facing: down for the next frame only, released after it.
    public static void Tap(KeyCode key) { s_held.Add(key); s_tapped.Add(key); }

    // Host-facing: a fresh state with nothing held.
    public static void Clear()
    {
        s_held.Clear();
        s_previous.Clear();
        s_tapped.Clear();
        mouseScrollDelta = Vector2.zero;
        inputString = "";
    }

    internal static void EndFrame()
    {
        s_previous.Clear();
        s_previous.UnionWith(s_held);
        foreach (KeyCode k in s_tapped) s_held.Remove(k);
        s_tapped.Clear();
        mouseScrollDelta = Vector2.zero;
        inputString = "";
    }

    public static bool GetKey(KeyCode key) => s_held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => s_held.Contains(key) && !s_previous.Contains(key);
    public static bool GetKeyUp(KeyCode key) => !s_held.Contains(key) && s_previous.Contains(key);
    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    public static bool anyKey => s_held.Count > 0;

    public static bool anyKeyDown
    {
        get
        {
            foreach (KeyCode k in s_held)
                if (!s_previous.Contains(k)) return true;
            return false;
        }
    }

    /// <summary>
    /// Horizontal and Vertical read only WASD here and jump straight to -1, 0 or 1, while Unity's
    /// default axes also take the arrow keys and ramp smoothly; an unknown axis name gives 0 here,
    /// whereas Unity throws an ArgumentException.
    /// </summary>
    public static float GetAxis(string axisName) => axisName switch
    {
        "Mouse ScrollWheel" => mouseScrollDelta.y,
        "Horizontal" => (GetKey(KeyCode.D) ? 1f : 0f) - (GetKey(KeyCode.A) ? 1f : 0f),
        "Vertical" => (GetKey(KeyCode.W) ? 1f : 0f) - (GetKey(KeyCode.S) ? 1f : 0f),
        _ => 0f,
    };
}
