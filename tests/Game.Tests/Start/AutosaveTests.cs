/*
 * Tests the game's autosave against the real save folder on disk. One test moves the whole folder
 * aside so the autosave must create it; the other plants six old autosaves and a player's save,
 * then plays out a minute. Both shorten the interval through GameManager.AutoSaveMins and count a
 * save as made once an info.dat appears in a folder whose name starts with Autosave_, as found by
 * Autosaves. Each test puts the disk back in a finally block. The Player collection keeps these
 * tests from running alongside other tests that share the player.
 */
using System.IO;
using System.Linq;
using Assets.Code.Game;
using Host;
using UnityEngine;
using Xunit;

namespace Game.Tests.Start
{
    [Collection("Player")]
    public class AutosaveTests
    {
        /// <summary>
        /// Matches only the folder's own name, taken with Path.GetFileName, so text elsewhere in
        /// the full path cannot match. GetDirectories throws if the save root is missing, so
        /// callers create the root first or check Directory.Exists before calling.
        /// </summary>
        static string[] Autosaves()
        {
            return Directory.GetDirectories(GameSettings.SaveGameRoot).Where(d => Path.GetFileName(d).StartsWith("Autosave_")).ToArray();
        }

        /// <summary>A loaded colony (autosave runs for new and loaded games): the prefab editor's world saved, then loaded from the menu.</summary>
        static GameManager LoadedGame()
        {
            var editor = World.PrefabEditor();
            Ui.SaveAs("colony");
            World.Until(() => File.Exists(GameSettings.SaveGameRoot + "/colony/info.dat"), "the save");
            World.Frames(5);
            Object.FindObjectOfType<LoadGameController>().Load("colony");
            // A manager that is set and is not the editor's belongs to the loaded scene, so the
            // caller gets the loaded game.
            World.Until(() => GameManager.Instance != editor && GameManager.Instance != null, "the loaded scene");
            return World.Ready();
        }

        [Fact]
        public void TheFirstAutosaveIsMadeWhenNoSaveFolderExistsYet()
        {
            // The existing save root is moved aside, not deleted; the finally block deletes
            // whatever the test created and then moves it back.
            var aside = GameSettings.SaveGameRoot + ".aside";
            if (Directory.Exists(GameSettings.SaveGameRoot)) Directory.Move(GameSettings.SaveGameRoot, aside);
            try
            {
                var gm = World.PrefabEditor();
                GameManager.GameMode = GameMode.New; // the editor's world, played (autosave runs in new and loaded games)
                GameManager.AutoSaveMins = 1;
                Wiring.Set(gm, "autoSaveTimer", 59.9f); // the first minute almost over
                // The root must exist before Autosaves is called, and only an autosave folder that
                // already holds info.dat counts.
                Assert.True(World.Until(() => Directory.Exists(GameSettings.SaveGameRoot) && Autosaves().Any(d => File.Exists(d + "/info.dat")), 100));
                // By the time the files exist, the warning dialog must be closed again.
                Assert.False(Wiring.Get<GameObject>(gm, "autoSaveDialog").activeSelf);
                Assert.Empty(World.Errors);
            }
            finally
            {
                if (Directory.Exists(GameSettings.SaveGameRoot)) Directory.Delete(GameSettings.SaveGameRoot, true);
                if (Directory.Exists(aside)) Directory.Move(aside, GameSettings.SaveGameRoot);
            }
        }

        [Fact]
        public void AutosaveWarnsThenSavesAndKeepsFewAutosaves()
        {
            // CreateDirectory does nothing if the root already exists. Leftover autosaves from
            // earlier runs are deleted so that the final count covers only this test's folders.
            Directory.CreateDirectory(GameSettings.SaveGameRoot);
            foreach (var old in Autosaves()) Directory.Delete(old, true);
            var gm = LoadedGame();
            var mine = GameSettings.SaveGameRoot + "/My autosave";
            try
            {
                // Six older autosaves: copies of the save's description.
                for (int i = 0; i < 6; i++)
                {
                    Directory.CreateDirectory(GameSettings.SaveGameRoot + "/Autosave_old" + i);
                    File.Copy(GameSettings.SaveGameRoot + "/colony/info.dat", GameSettings.SaveGameRoot + "/Autosave_old" + i + "/info.dat");
                }
                Directory.CreateDirectory(mine); // a player's save so named, older than the autosaves, is kept
                File.Copy(GameSettings.SaveGameRoot + "/colony/info.dat", mine + "/info.dat");
                // Backdating the write time makes the player's save older than every autosave, yet
                // it must survive because its name lacks the Autosave_ prefix.
                File.SetLastWriteTime(mine + "/info.dat", System.DateTime.Now.AddDays(-1));
                GameManager.AutoSaveMins = 1;
                var dialog = Wiring.Get<GameObject>(gm, "autoSaveDialog");

                // A minute of frames (0.02 s each): the warning comes a moment before the save.
                UnityPlayer.Frames(2950);
                // 2950 frames of 0.02 s make 59 s, so the warning must not show yet; up to 100
                // more frames (2 s) are then allowed for it to appear.
                Assert.False(dialog.activeSelf);
                for (int i = 0; i < 100 && !dialog.activeSelf; i++) UnityPlayer.Frame();
                Assert.True(dialog.activeSelf);
                World.Until(() => !dialog.activeSelf, "the autosave");
                // The new autosave is the folder without _old in its name.
                World.Until(() => Autosaves().Any(d => File.Exists(d + "/info.dat") && !d.Contains("_old")), "the autosave's files");
                // Six old autosaves plus the new one make seven, and five remain. The player's
                // save still exists, so only Autosave_ folders were removed.
                Assert.Equal(5, Autosaves().Length);
                Assert.True(File.Exists(mine + "/info.dat"));
            }
            finally
            {
                // Removes every autosave, the colony save made by LoadedGame and the player's
                // save.
                foreach (var save in Autosaves()) Directory.Delete(save, true);
                Directory.Delete(GameSettings.SaveGameRoot + "/colony", true);
                if (Directory.Exists(mine)) Directory.Delete(mine, true);
            }
        }
    }
}
