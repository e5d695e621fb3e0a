using System;
using System.Linq;
using Assets.Code.Game;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>Helpers of the dialog, save, network, console and effect tests: a loaded game, saves, typed text.</summary>
    public static class Ui
    {
        /// <summary>
        /// A played game (GameMode.LoadGame, HUD shown) at its smallest: the prefab editor's world saved under that
        /// name from the in-game menu, then loaded from the main menu's load dialog. The caller deletes the save.
        /// </summary>
        public static void LoadedGame(string save)
        {
            // The save must exist before the main menu's load dialog lists it, hence save, then
            // menu, then pick.
            World.PrefabEditor();
            SaveAs(save);
            World.Menu();
            PickSave(save);
            World.Click("LoadGameButton");
            // Waits for the loaded scene's game to start before the HUD is read.
            World.Started(GameMode.LoadGame);
            UnityPlayer.Frame();
        }

        /// <summary>
        /// The in-game menu's Save, a name typed, the dialog's Save button. The editor's menu offers no Save: there the
        /// dialog is opened as the button opens it (the tests' small worlds are editor worlds).
        /// </summary>
        public static void SaveAs(string name)
        {
            World.Click("Menu");
            // SaveButton is only active in a played game's menu.
            if (World.Go("Canvas", "SaveButton").activeSelf) World.Click("SaveButton");
            else
            {
                // The menu is hidden and the dialog shown, as the Save button would do.
                World.Go("Canvas", "GameMenu").SetActive(false);
                World.Go("Canvas", "SaveDialog").SetActive(true);
            }
            World.Go("Canvas", "SaveNameInput").GetComponent<InputField>().text = name;
            World.Click("SaveGameButton");
            UnityPlayer.Frame();
        }

        /// <summary>In the main menu: Load, then the save's entry in the list.</summary>
        public static void PickSave(string name)
        {
            World.Click("Load");
            // First throws if the save is not listed, e.g. when SaveAs wrote nothing.
            var entry = World.Go("Canvas", "ExistingSaves").GetComponentsInChildren<EventTrigger>().First(t => t.GetComponentInChildren<Text>().text == name);
            // The click runs the entry's own PointerClick listeners, which select the save for
            // LoadGameButton.
            entry.OnPointerClick(new PointerEventData(EventSystem.current));
        }

        public static string SaveFolder(string name)
        {
            return GameSettings.SaveGameRoot + "/" + name;
        }

        public static void DeleteSave(string name)
        {
            // A null name or a missing folder deletes nothing. Otherwise the folder goes with all
            // its files.
            if (name != null && System.IO.Directory.Exists(SaveFolder(name))) System.IO.Directory.Delete(SaveFolder(name), true);
        }

        /// <summary>World.Until at a player's pace, asserted, with what the game logged in the message.</summary>
        public static void Until(Func<bool> done, int frames)
        {
            // The game's logged errors, one per line, explain a timeout.
            Assert.True(World.Until(done, frames), "not reached in " + frames + " frames " + string.Join("\n", World.Errors));
        }

        /// <summary>Types the text into the input field and presses Enter.</summary>
        public static void Enter(InputField field, string text)
        {
            field.text = text;
            // Setting text does not raise onEndEdit, so the listener Enter would trigger is
            // invoked here.
            field.onEndEdit.Invoke(text);
            UnityPlayer.Frame();
        }

        public static string[] Texts(Transform parent)
        {
            // Inactive texts count too, in hierarchy order and including the parent's own.
            return parent.GetComponentsInChildren<Text>(true).Select(t => t.text).ToArray();
        }
    }
}
