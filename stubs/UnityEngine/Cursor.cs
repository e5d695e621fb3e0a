// Stand-in for UnityEngine.Cursor, CursorLockMode and CursorMode (Unity engine; not available here): keeps the values set.
namespace UnityEngine
{
    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public enum CursorMode
    {
        Auto,
        ForceSoftware
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }

        public static bool visible { get; set; } = true;

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }
}
