// Stand-in for UnityEngine.Input (Unity engine; not available here): nothing is pressed unless the host or a test presses it.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> next = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) { return down.Contains(key); }

        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }

        public static bool GetMouseButton(int button) { return down.Contains(KeyCode.Mouse0 + button); }

        public static bool GetMouseButtonDown(int button) { return down.Contains(KeyCode.Mouse0 + button); }

        public static bool GetMouseButtonUp(int button) { return false; }

        public static float GetAxis(string axisName) { return 0f; }

        internal static void Press(KeyCode key) { next.Add(key); }

        internal static void BeginFrame()
        {
            down.Clear();
            down.UnionWith(next);
            next.Clear();
        }

        internal static void EndFrame() { down.Clear(); }

        internal static void Reset()
        {
            next.Clear();
            down.Clear();
            mousePosition = Vector3.zero;
        }
    }
}
