using Assets.Code.Game;
using UnityEngine;

namespace Host
{
    /// <summary>Starts the player: hands scene loads to the scene builders and builds the splash scene.</summary>
    public static class Boot
    {
        /// <summary>Seconds of game time the splash animation plays before it ends, as the splash scene's animation would.</summary>
        public const float SplashSeconds = 3f;

        public static void Start()
        {
            UnityPlayer.SceneBuilder = Scenes.Build;
            Scenes.BuildSplash();
        }
    }
}
