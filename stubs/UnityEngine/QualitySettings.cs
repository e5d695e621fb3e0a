// Stand-in for UnityEngine.QualitySettings (Unity engine; not available here). Keeps the values set on it.

namespace UnityEngine
{
    public static class QualitySettings
    {
        private static int _level = 3;

        // Unity's default quality levels.
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };

        public static int vSyncCount { get; set; } = 1;

        public static int GetQualityLevel() => _level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            _level = Mathf.Clamp(index, 0, names.Length - 1);
        }
    }
}
