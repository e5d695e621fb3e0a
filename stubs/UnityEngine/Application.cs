// Stand-in for UnityEngine.Application (Unity engine; not available here): its folders are under ./.run/ of the working folder.
using System;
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

        static string Folder(string name)
        {
            var path = Path.GetFullPath(Path.Combine(".run", name)).Replace('\\', '/');
            Directory.CreateDirectory(path);
            return path;
        }

        internal static void ClearLogHandlers() { logMessageReceived = null; }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            // as in Unity, a handler that throws is reported and does not reach the code that logged
            if (logMessageReceived == null) return;
            foreach (LogCallback handler in logMessageReceived.GetInvocationList())
            {
                try { handler(condition, stackTrace, type); }
                catch (Exception e) { Console.Error.WriteLine("Exception in a log handler: " + e); }
            }
        }
    }
}
