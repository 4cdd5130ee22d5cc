// Stand-in for the Unity engine: the host's handle on it. Not part of Unity's API; it is the
// stand-in's own entry, through which the program that runs the plugin (and the tests) set the
// screen, move the mouse, press keys, type, run frames and start a new scene.
using TMPro;

namespace UnityEngine
{
    public static class Engine
    {
        public static Vector2 ScreenSize { get; set; } = new Vector2(1920f, 1080f);

        public static float DeltaTime { get; set; } = 0.02f;

        // Screen pixels from the bottom left; what Input.mousePosition reads.
        public static Vector2 MousePosition { get; set; }

        // Down during the next frame (GetKeyDown and GetKey), up again after it.
        public static void Press(KeyCode key)
        {
            Input.Press(key);
        }

        // Held until released; down during the next frame as well.
        public static void Hold(KeyCode key)
        {
            Input.Hold(key);
        }

        public static void Release(KeyCode key)
        {
            Input.Release(key);
        }

        // One frame: Update on every enabled script active in the hierarchy (Start first, the first
        // time), then the clock moves on, this frame's presses end and pending Destroys happen.
        public static void Frame()
        {
            Time.frameCount++;
            Input.BeginFrame();
            foreach (MonoBehaviour script in Object.Live<MonoBehaviour>())
            {
                if (!script.m_Destroyed && script.m_Awoken && script.isActiveAndEnabled)
                {
                    script.Tick();
                }
            }
            Time.time += DeltaTime;
            Input.EndFrame();
            Object.RunPendingDestroys();
        }

        // Characters typed into the focused input field.
        public static void Type(string text)
        {
            TMP_InputField field = TMP_InputField.Focused;
            if (field == null)
            {
                Debug.LogWarning("Typed \"" + text + "\" with no input field focused.");
                return;
            }
            field.TypeText(text);
        }

        // Destroys every root GameObject not marked with DontDestroyOnLoad, at once.
        public static void NewScene()
        {
            foreach (GameObject go in Object.Live<GameObject>())
            {
                if (!go.m_Destroyed && go.transform.m_Parent is null && !go.m_DontDestroyOnLoad)
                {
                    Object.DestroyImmediate(go);
                }
            }
        }
    }
}
