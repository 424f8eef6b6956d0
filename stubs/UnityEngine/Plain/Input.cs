// Stand-in for UnityEngine.Input and Cursor: there is no keyboard, mouse or pointer. No key or button is
// down, except a key that the player presses (PressKey, as a keyboard would: down until the next frame has run);
// axes are 0, the mouse stays at (0,0); Cursor keeps what is set.
namespace UnityEngine
{
    public static class Input
    {
        public static Vector3 mousePosition => Vector3.zero;
        public static Vector2 mouseScrollDelta => Vector2.zero;
        private static readonly System.Collections.Generic.HashSet<KeyCode> s_pressed = new System.Collections.Generic.HashSet<KeyCode>();
        private static int s_pressedFrame = -1;

        /// <summary>The player's keyboard: a key pressed between frames is down until the next frame has run.</summary>
        public static void PressKey(KeyCode key)
        {
            if (s_pressedFrame != Time.frameCount)
            {
                s_pressed.Clear();
                s_pressedFrame = Time.frameCount;
            }
            s_pressed.Add(key);
        }

        /// <summary>A new run starts with no key down, as its frame count starts again from zero.</summary>
        internal static void Reset()
        {
            s_pressed.Clear();
            s_pressedFrame = -1;
        }

        public static bool GetKey(KeyCode key) => GetKeyDown(key);
        public static bool GetKeyDown(KeyCode key) => (Time.frameCount == s_pressedFrame || Time.frameCount == s_pressedFrame + 1) && s_pressed.Contains(key);
        public static bool GetKeyUp(KeyCode key) => false;
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButtonUp(int button) => false;
        public static bool GetButton(string buttonName) => false;
        public static float GetAxis(string axisName) => 0f;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }
}
