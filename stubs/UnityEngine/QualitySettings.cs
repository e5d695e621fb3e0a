// Stand-in for UnityEngine.QualitySettings (Unity engine; not available here). Keeps the values set on it; the quality level
// is kept between runs, as Unity keeps it, in persistentDataPath/QualityLevel.txt beside the player's prefs.
using System.IO;

namespace UnityEngine
{
    public static class QualitySettings
    {
        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "QualityLevel.txt"); } }

        // Unity's default quality levels.
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };

        public static int vSyncCount { get; set; } = 1;

        public static int GetQualityLevel() => File.Exists(FilePath) ? int.Parse(File.ReadAllText(FilePath)) : 3;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            File.WriteAllText(FilePath, Mathf.Clamp(index, 0, names.Length - 1).ToString());
        }
    }
}
