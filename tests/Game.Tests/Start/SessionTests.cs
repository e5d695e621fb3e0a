/*
 * Checks what the player sees and controls once a game is running: the loading panel while a new
 * world is made, the keys and buttons that set game speed, a delayed pause, and the crash dialog
 * after a logged error. Each test gets its scene from World, whether the menu, the prefab editor
 * or a new game scene. It then reads GameManager's static state and Unity's Time.timeScale after
 * running frames.
 */
using Assets.Code.Game;
using Assets.Code.UI;
using Assets.Code.Utility;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Start
{
    [Collection("Player")]
    public class SessionTests
    {
        [Fact]
        public void NewWorldLoadsBehindTheLoadingPanelThenShowsTheInterface()
        {
            World.Menu();
            World.Click("New");
            // Translocate is clicked only once the built scene is MainScene and a manager in New
            // mode exists, with two frames in between.
            World.Until(() => Scenes.LastBuilt == "MainScene" && GameManager.Instance != null && GameManager.GameMode == GameMode.New, "the new game's scene");
            World.Frames(2);
            World.Click("Translocate");
            var gm = GameManager.Instance;
            var loading = World.Go("Canvas", "LoadingPanel");
            var progress = 0f;
            // while the world is made the loading panel shows a progress that only rises, and the player cannot act
            World.Until(() =>
            {
                // The check runs on each wait step. Every pass before SceneReady asserts the
                // loading state and keeps the latest progress, so any drop fails on the next pass.
                if (GameManager.SceneReady) return true;
                Assert.True(loading.activeSelf);
                Assert.False(World.Go("Canvas", "UserInterface").activeSelf);
                Assert.False(Assets.Code.UI.Controls.Instance.enabled);
                Assert.True(GameManager.LoadingProgress >= progress);
                progress = GameManager.LoadingProgress;
                return false;
            }, "the scene to be ready");
            // The panels and slider are checked one frame after SceneReady, when progress must be
            // exactly 1.
            UnityPlayer.Frame();
            Assert.Equal(1f, GameManager.LoadingProgress);
            // The slider is a private field, read by name through Wiring.
            Assert.Equal(1f, Wiring.Get<Slider>(gm, "loadingSlider").value);
            Assert.False(loading.activeSelf);
            Assert.True(World.Go("Canvas", "UserInterface").activeSelf);
            Assert.True(Assets.Code.UI.Controls.Instance.enabled);
        }

        [Fact]
        public void GameSpeedKeysSetTimeScale()
        {
            var gm = World.PrefabEditor();
            Press(KeyCode.Alpha2);
            // Alpha2 gives Fast at 1.5; Space then pauses to 0, and a second Space returns to 1,
            // not to the earlier 1.5.
            Assert.Equal(1.5f, Time.timeScale);
            Assert.Equal(GameSpeed.Fast, gm.GameSpeed);
            Press(KeyCode.Space);
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal(GameSpeed.Paused, gm.GameSpeed);
            Press(KeyCode.Space);
            Assert.Equal(1f, Time.timeScale);
            // With Alpha2 and Alpha1 both down in the same frame, the speed ends at normal, 1.
            UnityPlayer.PressKey(KeyCode.Alpha2);
            UnityPlayer.PressKey(KeyCode.Alpha1);
            UnityPlayer.Frame();
            Assert.Equal(1f, Time.timeScale);

            // The on-screen buttons.
            World.Click("SpeedFast");
            Assert.Equal(1.5f, Time.timeScale);
            World.Click("SpeedPause");
            Assert.Equal(GameSpeed.Paused, gm.GameSpeed);
            World.Click("SpeedNormal");
            Assert.Equal(1f, Time.timeScale);
        }

        /// <summary>A key pressed for one frame, then released.</summary>
        static void Press(KeyCode key)
        {
            UnityPlayer.PressKey(key);
            UnityPlayer.Frames(2);
        }

        [Fact]
        public void DelayedPauseAndOpenOptionsHoldTheSpeed()
        {
            var gm = World.PrefabEditor();
            // The pause is delayed by 0.5 s. Ten frames of 0.02 s make 0.2 s, so time still runs
            // at 1; twenty more bring 0.6 s, past the delay, so time stops.
            gm.SetGameSpeedPaused(0.5f);
            UnityPlayer.Frames(10);
            Assert.Equal(1f, Time.timeScale);
            UnityPlayer.Frames(20);
            Assert.Equal(0f, Time.timeScale);
            gm.SetGameSpeedNormal();

            // With the options panel open, the Fast key leaves timeScale at 1.
            World.Go("Canvas", "OptionsPanel").SetActive(true);
            Press(KeyCode.Alpha2);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void LoggedErrorShowsCrashDialogAndLocksSpeed()
        {
            var gm = World.NewGameScene();
            var crash = Wiring.Get<GameObject>(gm, "crashDialog");
            // Plain logs and warnings must not open the crash dialog. Debug.LogError must open it
            // at once, with no frame run in between.
            Debug.Log("fine");
            Debug.LogWarning("still fine");
            Assert.False(crash.activeSelf);

            Debug.LogError("boom");
            Assert.True(crash.activeSelf);
            Assert.StartsWith("(Ref: ", World.Go("Canvas", "BugID").GetComponent<Text>().text);
            // After the error the terrain and the object tracker are switched off, and
            // SetGameSpeedFast leaves timeScale at 1.
            Assert.False(Engine.TerrainEntity.gameObject.activeSelf);
            Assert.False(Engine.ObjectTracker.gameObject.activeSelf);
            gm.SetGameSpeedFast();
            Assert.Equal(1f, Time.timeScale);
            // The main menu button still leads back to the menu from the crash state.
            World.Click("MainMenuButton");
            World.Until(() => Scenes.LastBuilt == "MainMenuScene", "the main menu");
        }
    }
}
