// Stand-in for the Unity engine: KeyCode, Input (keys as the host presses and holds them through
// Engine), Time and Debug (written to standard error).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Unity's names and numbers.
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        LeftCommand = 310,
        LeftWindows = 311,
        RightWindows = 312,
        AltGr = 313,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        Joystick1Button0 = 350
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_QueuedDown = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_QueuedUp = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_Up = new HashSet<KeyCode>();

        /// <summary>
        /// The position is whatever the host last set through Engine.MousePosition, not the real
        /// pointer that Unity reads.
        /// </summary>
        public static Vector3 mousePosition => Engine.MousePosition;

        // Held by the host, or pressed for this frame.
        public static bool GetKey(KeyCode key) => s_Held.Contains(key) || s_Down.Contains(key);

        // Went down this frame.
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);

        // Went up this frame: released by the host, or pressed (not held) in the frame before.
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);

        internal static void Press(KeyCode key) => s_QueuedDown.Add(key);

        internal static void Hold(KeyCode key)
        {
            if (s_Held.Add(key))
            {
                s_QueuedDown.Add(key);
            }
        }

        internal static void Release(KeyCode key)
        {
            if (s_Held.Remove(key))
            {
                s_QueuedUp.Add(key);
            }
        }

        internal static void BeginFrame()
        {
            s_Down = s_QueuedDown;
            s_Up = s_QueuedUp;
            s_QueuedDown = new HashSet<KeyCode>();
            s_QueuedUp = new HashSet<KeyCode>();
        }

        internal static void EndFrame()
        {
            foreach (KeyCode key in s_Down)
            {
                if (!s_Held.Contains(key))
                {
                    s_QueuedUp.Add(key);
                }
            }
            s_Down.Clear();
            s_Up.Clear();
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>
        /// These write to standard error with a "Warning: ", "Error: " or "Exception: " prefix, not
        /// to Unity's log and console.
        /// </summary>
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }
}
