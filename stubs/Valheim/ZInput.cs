// Stands in for the game's own input layer (assembly_valheim): ZInput, its named buttons and their
// bindings, read through UnityEngine.Input.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Initialize registers a fixed set of named buttons, each bound to one key, and the first button
/// lookup calls it if nothing has. Button, key and mouse queries are answered from
/// UnityEngine.Input, and a name that is null or not registered reads as not pressed. Binding paths
/// drop an "Alpha" prefix and turn "Keypad" into "numpad", so Keypad5 gives
/// "&lt;Keyboard&gt;/numpad5". Mouse buttons are Mouse0 plus their index.
/// </summary>
public class ZInput
{
    public enum ButtonSource
    {
        Player,
        System,
    }

    public struct InputBinding
    {
        public string effectivePath;
    }

    public class InputAction
    {
        public InputBinding[] bindings;
    }

    public class ButtonDef
    {
        public string Name;
        public ButtonSource Source;
        public InputAction ButtonAction;
        public KeyCode Key;
    }

    public static ZInput instance;

    // What GetMouseScrollWheel reads; the host may set it.
    public static float s_mouseScrollWheel;

    public Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public static void Initialize()
    {
        instance = new ZInput();
        instance.AddButton("Use", KeyCode.E, ButtonSource.Player);
        instance.AddButton("Hide", KeyCode.R, ButtonSource.Player);
        instance.AddButton("Sit", KeyCode.X, ButtonSource.Player);
        instance.AddButton("GP", KeyCode.F, ButtonSource.Player);
        instance.AddButton("Jump", KeyCode.Space, ButtonSource.Player);
        instance.AddButton("Map", KeyCode.M, ButtonSource.Player);
        instance.AddButton("Inventory", KeyCode.Tab, ButtonSource.Player);
        for (int i = 1; i <= 8; i++)
        {
            instance.AddButton("Hotbar" + i, KeyCode.Alpha0 + i, ButtonSource.Player);
        }
        instance.AddButton("Escape", KeyCode.Escape, ButtonSource.System);
    }

    private void AddButton(string name, KeyCode key, ButtonSource source)
    {
        m_buttons[name] = new ButtonDef
        {
            Name = name,
            Source = source,
            Key = key,
            ButtonAction = new InputAction { bindings = new[] { new InputBinding { effectivePath = KeyCodeToPath(key, false) } } },
        };
    }

    // "<Keyboard>/e", "<Keyboard>/1", "<Keyboard>/f1", "<Keyboard>/leftShift", "<Mouse>/leftButton".
    // The gamepad flag is not used: every key here is a keyboard key or a mouse button.
    public static string KeyCodeToPath(KeyCode key, bool isGamepad)
    {
        switch (key)
        {
            case KeyCode.None: return "<Keyboard>/None";
            case KeyCode.Mouse0: return "<Mouse>/leftButton";
            case KeyCode.Mouse1: return "<Mouse>/rightButton";
            case KeyCode.Mouse2: return "<Mouse>/middleButton";
            case KeyCode.Mouse3: return "<Mouse>/backButton";
            case KeyCode.Mouse4: return "<Mouse>/forwardButton";
            case KeyCode.Return: return "<Keyboard>/enter";
            case KeyCode.LeftControl: return "<Keyboard>/leftCtrl";
            case KeyCode.RightControl: return "<Keyboard>/rightCtrl";
        }
        string name = key.ToString();
        if (name.StartsWith("Alpha"))
        {
            name = name.Substring(5);
        }
        else if (name.StartsWith("Keypad"))
        {
            name = "numpad" + name.Substring(6);
        }
        return "<Keyboard>/" + char.ToLowerInvariant(name[0]) + name.Substring(1);
    }

    private static ButtonDef Find(string name)
    {
        if (instance == null)
        {
            Initialize();
        }
        return name != null && instance.m_buttons.TryGetValue(name, out ButtonDef button) ? button : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name)
    {
        ButtonDef button = Find(name);
        return button != null && Input.GetKeyDown(button.Key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name)
    {
        ButtonDef button = Find(name);
        return button != null && Input.GetKeyUp(button.Key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name)
    {
        ButtonDef button = Find(name);
        return button != null && Input.GetKey(button.Key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key)
    {
        return Input.GetKey(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key)
    {
        return Input.GetKeyDown(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key)
    {
        return Input.GetKeyUp(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButton(int button)
    {
        return Input.GetKey(KeyCode.Mouse0 + button);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButtonDown(int button)
    {
        return Input.GetKeyDown(KeyCode.Mouse0 + button);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButtonUp(int button)
    {
        return Input.GetKeyUp(KeyCode.Mouse0 + button);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel()
    {
        return s_mouseScrollWheel;
    }
}
