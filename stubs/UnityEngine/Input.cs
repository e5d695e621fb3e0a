// Stand-in for UnityEngine.Input (Unity engine; not available here): nothing is pressed unless the host or a test presses it.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> next = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> wasHeld = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        // Unity's default input settings: an axis is the mouse's movement in pixels (or the wheel's notches) times 0.1.
        const float Sensitivity = 0.1f;
        static Vector3 lastMousePosition;
        static Vector3 mouseDelta;
        static float nextScroll;
        static float scroll;

        /// <summary>
        /// Settable here, unlike Unity's read-only Input.mousePosition; BeginFrame turns its change
        /// since the last frame into the mouse axes.
        /// </summary>
        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) { return down.Contains(key); }

        public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }

        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }

        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }

        public static bool GetMouseButtonUp(int button) { return wasHeld.Contains(KeyCode.Mouse0 + button) && !down.Contains(KeyCode.Mouse0 + button); }

        // "Mouse X"/"Mouse Y": the mouse's movement since the last frame; "Mouse ScrollWheel": the wheel's turn this frame.
        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return mouseDelta.x * Sensitivity;
                case "Mouse Y": return mouseDelta.y * Sensitivity;
                case "Mouse ScrollWheel": return scroll * Sensitivity;
                // Any other name gives 0 here, including Horizontal and Vertical from Unity's
                // default settings, where Unity reads those axes and throws ArgumentException for
                // a name it does not define.
                default: return 0f;
            }
        }

        internal static void Press(KeyCode key) { next.Add(key); }

        internal static void Scroll(float notches) { nextScroll += notches; }

        internal static void Hold(KeyCode key, bool hold)
        {
            if (hold) held.Add(key);
            else held.Remove(key);
        }

        internal static void BeginFrame()
        {
            pressed.Clear();
            pressed.UnionWith(held);
            pressed.ExceptWith(wasHeld);
            pressed.UnionWith(next);
            down.UnionWith(next);
            down.UnionWith(held);
            next.Clear();
            mouseDelta = mousePosition - lastMousePosition;
            lastMousePosition = mousePosition;
            scroll = nextScroll;
            nextScroll = 0f;
        }

        internal static void EndFrame()
        {
            wasHeld.Clear();
            wasHeld.UnionWith(down);
            down.Clear();
        }

        internal static void Reset()
        {
            next.Clear();
            down.Clear();
            held.Clear();
            wasHeld.Clear();
            pressed.Clear();
            mousePosition = Vector3.zero;
            lastMousePosition = Vector3.zero;
            mouseDelta = Vector3.zero;
            nextScroll = 0f;
            scroll = 0f;
        }
    }
}
