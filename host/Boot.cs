using System.Diagnostics;
using Assets.Code.Game;
using UnityEngine;

namespace Host
{
    /// <summary>Starts the player: hands scene loads to the scene builders and builds the splash scene.</summary>
    public static class Boot
    {
        /// <summary>Seconds of game time the splash animation plays before it ends, as the splash scene's animation would.</summary>
        public const float SplashSeconds = 3f;

        /// <summary>
        /// Least wall-clock time of a frame. The game's background workers (terrain, meshes, paths) run on threads in
        /// real time while frames advance game time a fixed step; a player's frame is never instant, so neither is ours.
        /// </summary>
        public const int FrameMilliseconds = 5;

        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static void Start()
        {
            UnityPlayer.SceneBuilder = Scenes.Build;
            Scenes.BuildSplash();
        }

        /// <summary>One frame of the player, lasting at least FrameMilliseconds.</summary>
        public static void Frame()
        {
            var start = clock.ElapsedMilliseconds;
            UnityPlayer.Frame();
            var left = FrameMilliseconds - (int)(clock.ElapsedMilliseconds - start);
            if (left > 0) System.Threading.Thread.Sleep(left);
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }
    }
}
