// Stand-in for UnityEngine.KeyCode (Unity engine; not available here); values as in Unity.
namespace UnityEngine
{
    /// <summary>
    /// Only some of Unity's keys: Mouse0 + 3, Unity's Mouse3, is unnamed here.
    /// </summary>
    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Escape = 27,
        Space = 32,
        Alpha1 = 49,
        Alpha2 = 50,
        A = 97,
        B = 98,
        D = 100,
        E = 101,
        F = 102,
        I = 105,
        J = 106,
        K = 107,
        M = 109,
        N = 110,
        Q = 113,
        S = 115,
        W = 119,
        X = 120,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        PageUp = 280,
        PageDown = 281,
        F3 = 284,
        F6 = 287,
        F8 = 289,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }
}
