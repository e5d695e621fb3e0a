/*
 * Drives start-up and the main menu through the headless player: booting past the splash,
 * switching between the menu and game scenes, answering bad console commands, and copying built-in
 * designs into the prefab save folder. VersionLabel resets the player and boots afresh on each
 * call, so a flag file written between two calls is seen only by the second boot. Tests that put
 * files outside the player remove them again in finally blocks.
 */
using System;
using System.IO;
using Assets.Code.Game;
using Assets.Code.Utility;
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Start
{
    [Collection("Player")]
    public class BootTests
    {
        /// <summary>
        /// Runs enough 0.02 s frames to cover Boot.SplashSeconds, rounded up, plus five spare. It
        /// then clicks New and reads the version text from the canvas.
        /// </summary>
        static string VersionLabel()
        {
            UnityPlayer.Reset();
            Boot.Start();
            UnityPlayer.Frames(Mathf.CeilToInt(Boot.SplashSeconds / 0.02f) + 5);
            World.Click("New");
            return World.Go("Canvas", "VersionText").GetComponent<Text>().text;
        }

        [Fact]
        public void LicenceFlagMarksTheVersionLabel()
        {
            // The flag file sits beside the data folder. It is deleted first so the first label is
            // the unflagged one, and deleted again in finally so later boots run without it.
            var flag = Application.dataPath + "/../steam_appid.txt";
            File.Delete(flag);
            Assert.Equal("v8.0.0", VersionLabel());
            try
            {
                // Only the file's presence matters: the label's prefix changes from v to f while
                // the number stays the same.
                File.WriteAllText(flag, "1");
                Assert.Equal("f8.0.0", VersionLabel());
            }
            finally
            {
                File.Delete(flag);
            }
        }

        [Fact]
        public void MenuButtonsSwitchScenesAndBack()
        {
            World.Menu();
            World.Click("New");
            UnityPlayer.Frame();
            Assert.Equal(GameMode.New, GameManager.GameMode);
            Assert.True(SceneManager.GetSceneByName("MainScene").isLoaded);
            Assert.False(SceneManager.GetSceneByName("MainMenuScene").isLoaded);
            Assert.True(World.Go("Canvas", "SeedPanel").activeSelf);
            // Kept so that, after the return to the menu, the test can check this Engine was
            // destroyed along with the game scene.
            var engine = UnityEngine.Object.FindObjectOfType<Engine>();

            UnityEngine.Object.FindObjectOfType<LoadGameController>().LoadMainMenu();
            UnityPlayer.Frames(2);
            Assert.True(SceneManager.GetSceneByName("MainMenuScene").isLoaded);
            Assert.False(SceneManager.GetSceneByName("MainScene").isLoaded);
            // Unity's overloaded == makes a destroyed object compare equal to null, which is what
            // this assertion relies on.
            Assert.True(engine == null);
            Assert.Equal("Default", GameManager.SaveGameName);

            // Load with a name switches the mode to LoadGame and stores that name as the save
            // name.
            UnityEngine.Object.FindObjectOfType<LoadGameController>().Load("Colony");
            UnityPlayer.Frame();
            Assert.Equal(GameMode.LoadGame, GameManager.GameMode);
            Assert.Equal("Colony", GameManager.SaveGameName);
            Assert.True(SceneManager.GetSceneByName("MainScene").isLoaded);
        }

        [Fact]
        public void ConsoleMistakesAreAnsweredWithoutAnException()
        {
            World.Menu();
            World.Click("Options");
            World.Click("Video");
            var quality = World.Go("Canvas", "Quality").GetComponent<Dropdown>();
            var before = quality.value;
            // Console output is captured in a StringWriter, and Console.Out is restored in finally
            // so a throwing Run cannot leave later tests writing into it.
            var said = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(said);
            try
            {
                // A click with no target and a quality option out of range must each print a
                // message instead of throwing, and the dropdown must keep its value.
                new ConsoleCommands().Run("click ");
                new ConsoleCommands().Run("set Quality 42");
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Contains("nothing to click named", said.ToString());
            Assert.Contains("no option 42 in Quality", said.ToString());
            Assert.Equal(before, quality.value);
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void BuiltInDesignsAreCopiedWithoutMetaFiles()
        {
            // A design and its .meta companion are written under streaming assets. Starting a new
            // game scene copies the folder into the prefab save root, and the target is removed
            // first so an earlier copy cannot pass the check.
            var source = Path.Combine(Application.streamingAssetsPath, "TestDesigns");
            var target = Path.Combine(GameSettings.PrefabSaveRoot, "TestDesigns");
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.CreateDirectory(Path.Combine(source, "Houses"));
            File.WriteAllText(Path.Combine(source, "Houses", "Cottage.json"), "{}");
            File.WriteAllText(Path.Combine(source, "Houses", "Cottage.json.meta"), "meta");
            try
            {
                World.NewGameScene();
                Assert.Equal("{}", File.ReadAllText(Path.Combine(target, "Houses", "Cottage.json")));
                Assert.False(File.Exists(Path.Combine(target, "Houses", "Cottage.json.meta")));
            }
            finally
            {
                // Only the source is removed afterwards; the copied target stays.
                Directory.Delete(source, true);
            }
        }
    }
}
