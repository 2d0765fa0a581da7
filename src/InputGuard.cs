using UnityEngine;

namespace Mivovia;

// The mod's menus read keys and the pointer here. When one closes, the key or click that closed
// it is still down this frame and often held a little longer; the guard keeps the game blind to
// input for that moment, so the closing press does not also swing a weapon or open a game menu.
internal static class InputGuard
{
    const float Linger = 0.25f;

    static bool s_armed;
    static float s_armedUntil;
    static int s_armedFrame;
    static int s_digit = -1;

    static readonly KeyCode[] s_digits =
    {
        KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
        KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9,
    };
    static readonly KeyCode[] s_keypad =
    {
        KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3, KeyCode.Keypad4, KeyCode.Keypad5,
        KeyCode.Keypad6, KeyCode.Keypad7, KeyCode.Keypad8, KeyCode.Keypad9,
    };

    public static bool Active => s_armed;

    public static void Tick()
    {
        // The frame after Arm always counts in full, however short the frames, because the
        // game may read its input before the mod's Update in the frame the menu closed.
        if (s_armed && Time.frameCount > s_armedFrame + 1 && Time.time >= s_armedUntil) s_armed = false;
        // Read once, so the menu and the wheel agree on the digit of this frame.
        s_digit = ReadDigit();
    }

    public static void Arm()
    {
        s_armed = true;
        s_armedUntil = Time.time + Linger;
        s_armedFrame = Time.frameCount;
    }

    // IMGUI rectangles count y down from the top, the mouse counts it up from the bottom.
    public static Vector2 Pointer()
    {
        Vector3 m = Input.mousePosition;
        return new Vector2(m.x, Screen.height - m.y);
    }

    public static bool KeyDown(KeyCode key) => ZInput.GetKeyDown(key);

    public static int DigitDown() => s_digit;

    static int ReadDigit()
    {
        for (int i = 0; i < s_digits.Length; i++)
            if (ZInput.GetKeyDown(s_digits[i]) || ZInput.GetKeyDown(s_keypad[i])) return i;
        return -1;
    }
}
