using System;
using System.Diagnostics;
using Assets.Code.Game;
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Game.Tests
{
    /// <summary>
    /// Starts the program as the host does and drives it as a player would: clicks, typed text, frames.
    /// Every start begins from UnityPlayer.Reset, so nothing is shared between tests.
    /// </summary>
    public static class World
    {
        /// <summary>Wall-clock limit of a wait (world generation runs on the game's background threads).</summary>
        public static TimeSpan Patience = TimeSpan.FromSeconds(120);

        /// <summary>A fresh player at the main menu (the splash skipped, as --skipsplash does).</summary>
        public static void Menu()
        {
            UnityPlayer.Reset();
            Boot.Start();
            Frames(1);
            UnityEngine.Object.FindObjectOfType<SplashController>().SplashFinished();
            Until(() => SceneManager.GetSceneByName("MainMenuScene").isLoaded, "the main menu");
            Frames(2);
        }

        /// <summary>Menu → New → the seed panel's start button, then frames until the scene is ready; returns the GameManager.</summary>
        public static GameManager NewGame()
        {
            Menu();
            Click("New");
            Until(() => Scenes.LastBuilt == "MainScene" && GameManager.Instance != null && GameManager.GameMode == GameMode.New, "the new game's scene");
            Frames(2);
            Click("Translocate");
            return Ready();
        }

        /// <summary>Menu → Prefab editor; frames until its small world is ready.</summary>
        public static GameManager PrefabEditor()
        {
            Menu();
            Click("PrefabEditor");
            Until(() => Scenes.LastBuilt == "MainScene" && GameManager.Instance != null && GameManager.GameMode == GameMode.PrefabEditor, "the prefab editor");
            return Ready();
        }

        /// <summary>Frames until GameManager.SceneReady.</summary>
        public static GameManager Ready()
        {
            Until(() => GameManager.Instance != null && GameManager.SceneReady, "the scene to be ready");
            return GameManager.Instance;
        }

        /// <summary>Clicks the active Button (or list entry) of that name, then runs a frame.</summary>
        public static void Click(string name)
        {
            if (!ConsoleCommands.Click(name)) throw new InvalidOperationException("nothing to click named " + name);
            Boot.Frame();
        }

        /// <summary>Types a line into the InputField of that name and presses Enter, then runs a frame.</summary>
        public static void Text(string field, string text)
        {
            new ConsoleCommands().Run("text " + field + " " + text);
        }

        public static void Frames(int n)
        {
            Boot.Frames(n);
        }

        public static T Find<T>() where T : UnityEngine.Object
        {
            return UnityEngine.Object.FindObjectOfType<T>();
        }

        /// <summary>Frames until the condition holds; fails after Patience of wall-clock time.</summary>
        public static void Until(Func<bool> condition, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed > Patience) throw new TimeoutException("waited " + Patience.TotalSeconds + " s for " + what);
                Boot.Frame();
            }
        }
    }
}
