/*
 * Boots a freshly reset player and runs 200 frames, 4 seconds at 0.02 s each, then checks that the
 * splash has handed over to a loaded main menu scene.
 */
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests.Start
{
    [Collection("Player")]
    public class SplashTests
    {
        [Fact]
        public void SplashSceneEndsInMainMenuRequest()
        {
            UnityPlayer.Reset();
            Boot.Start();
            UnityPlayer.Frames(200);
            Assert.Equal("MainMenuScene", Scenes.LastBuilt);
            Assert.True(SceneManager.GetSceneByName("MainMenuScene").isLoaded);
        }
    }
}
