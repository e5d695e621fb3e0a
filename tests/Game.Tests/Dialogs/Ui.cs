using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Assets.Code.Game;
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>Fixture helpers of the dialog, save, network, console and effect tests.</summary>
    public static class Ui
    {
        /// <summary>The errors and exceptions logged since the last Menu().</summary>
        public static readonly List<string> Logged = new List<string>();

        /// <summary>An empty player (no scene), logging errors into Logged.</summary>
        public static void Empty()
        {
            UnityPlayer.Reset();
            Log();
        }

        /// <summary>World.Menu, logging errors into Logged.</summary>
        public static void Menu()
        {
            World.Menu();
            Log();
        }

        /// <summary>World.PrefabEditor (errors logged into Logged), and the frame in which the UI shown at its end starts.</summary>
        public static void PrefabEditor()
        {
            World.Menu();
            Log();
            World.Click("PrefabEditor");
            Started(GameMode.PrefabEditor);
            UnityPlayer.Frames(2);
        }

        /// <summary>Frames until the main scene of that mode is built, then until it is ready.</summary>
        public static void Started(GameMode mode)
        {
            World.Until(() => Scenes.LastBuilt == "MainScene" && GameManager.Instance != null && GameManager.GameMode == mode, "the " + mode + " scene");
            World.Ready();
        }

        static void Log()
        {
            Logged.Clear();
            Application.logMessageReceived += (c, s, t) => { if (t == LogType.Error || t == LogType.Exception) Logged.Add(c + " " + s); };
        }

        /// <summary>
        /// A played game (GameMode.LoadGame, HUD shown) at its smallest: the prefab editor's world saved under that
        /// name from the in-game menu, then loaded from the main menu's load dialog. The caller deletes the save.
        /// </summary>
        public static void LoadedGame(string save)
        {
            PrefabEditor();
            SaveAs(save);
            Menu();
            PickSave(save);
            Click("LoadGameButton");
            Started(GameMode.LoadGame);
            UnityPlayer.Frames(2);
        }

        /// <summary>The in-game menu's Save, a name typed, the dialog's Save button.</summary>
        public static void SaveAs(string name)
        {
            Click("Menu");
            Click("SaveButton");
            Go("Canvas", "SaveNameInput").GetComponent<InputField>().text = name;
            Click("SaveGameButton");
            UnityPlayer.Frame();
        }

        /// <summary>In the main menu: Load, then the save's entry in the list.</summary>
        public static void PickSave(string name)
        {
            Click("Load");
            var entry = Go("Canvas", "ExistingSaves").GetComponentsInChildren<EventTrigger>().First(t => t.GetComponentInChildren<Text>().text == name);
            entry.OnPointerClick(new PointerEventData(EventSystem.current));
        }

        public static string SaveFolder(string name)
        {
            return GameSettings.SaveGameRoot + "/" + name;
        }

        public static void DeleteSave(string name)
        {
            if (name != null && System.IO.Directory.Exists(SaveFolder(name))) System.IO.Directory.Delete(SaveFolder(name), true);
        }

        public static void Until(Func<bool> done, int frames)
        {
            for (int i = 0; i < frames && !done(); i++)
                Boot.Frame();
            Assert.True(done(), "not reached in " + frames + " frames " + string.Join("\n", Logged));
        }

        public static void Click(string name)
        {
            World.Click(name);
        }

        /// <summary>Types the text into the input field and presses Enter.</summary>
        public static void Enter(InputField field, string text)
        {
            field.text = text;
            field.onEndEdit.Invoke(text);
            UnityPlayer.Frame();
        }

        /// <summary>The object of that name under the scene root (active or not).</summary>
        public static GameObject Go(string root, string name)
        {
            var found = GameObject.Find(root).GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
            Assert.True(found != null, "no " + name + " under " + root);
            return found.gameObject;
        }

        public static string[] Texts(Transform parent)
        {
            return parent.GetComponentsInChildren<Text>(true).Select(t => t.text).ToArray();
        }

        public static T Field<T>(object target, string name)
        {
            return Wiring.Get<T>(target, name);
        }

        public static object Call(object target, string method, params object[] args)
        {
            return Make.Call(target, method, args);
        }
    }
}
