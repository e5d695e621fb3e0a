// Stand-in for UnityEngine.Application (Unity engine; not available here): its folders are under ./.run/ of the working folder.
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static bool isPlaying { get { return true; } }

        public static bool isEditor { get { return false; } }

        public static string dataPath { get { return Folder("Data"); } }

        public static string persistentDataPath { get { return Folder("Persistent"); } }

        public static string streamingAssetsPath { get { return Folder("Data/StreamingAssets"); } }

        public static void Quit() { UnityPlayer.QuitRequested = true; }

        static string Folder(string name)
        {
            var path = Path.GetFullPath(Path.Combine(".run", name)).Replace('\\', '/');
            Directory.CreateDirectory(path);
            return path;
        }

        internal static void ClearLogHandlers() { logMessageReceived = null; }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            var handler = logMessageReceived;
            if (handler != null) handler(condition, stackTrace, type);
        }
    }
}
