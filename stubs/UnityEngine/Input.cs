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

        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) { return down.Contains(key); }

        public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }

        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }

        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }

        public static bool GetMouseButtonUp(int button) { return wasHeld.Contains(KeyCode.Mouse0 + button) && !down.Contains(KeyCode.Mouse0 + button); }

        public static float GetAxis(string axisName) { return 0f; }

        internal static void Press(KeyCode key) { next.Add(key); }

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
        }
    }
}
