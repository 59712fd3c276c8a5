// Stand-in for the game's input layer (ZInput): named buttons bound to keys and mouse buttons, and
// the mouse wheel and movement read from the engine's input.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    /// <summary>
    /// The button table here is fixed, unlike the game's ZInput, whose bindings the player can
    /// change and which also reads gamepads.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Attack", KeyCode.Mouse0 },
        { "Block", KeyCode.Mouse1 },
        { "SecondaryAttack", KeyCode.Mouse2 },
        { "Forward", KeyCode.W },
        { "Backward", KeyCode.S },
        { "Left", KeyCode.A },
        { "Right", KeyCode.D },
        { "Jump", KeyCode.Space },
        { "Crouch", KeyCode.LeftControl },
        { "Run", KeyCode.LeftShift },
        { "Map", KeyCode.M },
        { "Inventory", KeyCode.Tab },
        { "Menu", KeyCode.Escape }
    };

    public static bool GetButton(string name)
    {
        return s_buttons.TryGetValue(name, out KeyCode key) && GetKey(key);
    }

    public static bool GetButtonDown(string name)
    {
        if (!s_buttons.TryGetValue(name, out KeyCode key)) return false;
        return key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6 ? Input.GetMouseButtonDown(key - KeyCode.Mouse0) : Input.GetKeyDown(key);
    }

    public static bool GetKey(KeyCode key)
    {
        return key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6 ? Input.GetMouseButton(key - KeyCode.Mouse0) : Input.GetKey(key);
    }

    public static bool GetMouseButton(int button)
    {
        return Input.GetMouseButton(button);
    }

    public static float GetMouseScrollWheel()
    {
        return Input.GetAxis("Mouse ScrollWheel");
    }

    public static Vector2 GetMouseDelta()
    {
        return new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
    }

    public static Vector3 mousePosition => Input.mousePosition;
}
