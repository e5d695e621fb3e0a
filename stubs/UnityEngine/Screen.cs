// Stand-in for UnityEngine.Screen and Resolution (Unity engine; not available here): a 1920x1080 screen at 60 Hz that keeps the resolution set;
// the screen mode and resolution are kept between runs, as Unity keeps them, in persistentDataPath/FullScreen.txt and Resolution.txt beside the
// player's prefs.
using System.IO;

namespace UnityEngine
{
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
    }

    public static class Screen
    {
        static readonly Resolution[] all =
        {
            new Resolution { width = 1280, height = 720, refreshRate = 60 },
            new Resolution { width = 1920, height = 1080, refreshRate = 60 }
        };

        public static int width { get { return Size()[0]; } }
        public static int height { get { return Size()[1]; } }
        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "FullScreen.txt"); } }
        static string ResolutionPath { get { return Path.Combine(Application.persistentDataPath, "Resolution.txt"); } }

        static int[] size;

        // read once a start (UnityPlayer.Reset forgets it)
        static int[] Size()
        {
            if (size == null)
                size = File.Exists(ResolutionPath) ? System.Array.ConvertAll(File.ReadAllText(ResolutionPath).Split('x'), int.Parse) : new[] { 1920, 1080 };
            return size;
        }

        internal static void Reset() { size = null; }

        public static bool fullScreen
        {
            get { return !File.Exists(FilePath) || bool.Parse(File.ReadAllText(FilePath)); }
            set { File.WriteAllText(FilePath, value.ToString()); }
        }

        public static Resolution[] resolutions { get { return (Resolution[])all.Clone(); } }

        public static Resolution currentResolution { get { return all[all.Length - 1]; } }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            SetResolution(width, height, fullscreen, 0);
        }

        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
        {
            size = new[] { width, height };
            File.WriteAllText(ResolutionPath, width + "x" + height);
            fullScreen = fullscreen;
        }
    }
}
