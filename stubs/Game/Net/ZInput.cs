// Stand-in for the game's ZInput: named buttons, keys, mouse buttons and scroll, read from the host-driven Input state.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    // Button name -> key; the host may rebind. No gamepad is attached, so the joystick buttons have no key and never fire.
    public static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        ["Use"] = KeyCode.E,
    };

    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    public static bool GetKey(KeyCode key) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);

    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}
