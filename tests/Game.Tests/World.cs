using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Assets.Code.Game;
using Assets.Code.Utility;
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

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

        /// <summary>Errors and exceptions the game logged since the player was last reset (Empty, Menu and every start).</summary>
        public static readonly List<string> Errors = new List<string>();

        /// <summary>
        /// An empty player (no scene), logging errors into Errors, with the game's session statics at their defaults,
        /// as a player starts with them.
        /// </summary>
        public static void Empty()
        {
            // the object database asset lives as long as the process: a fresh one knows no placed objects
            foreach (var objects in Wiring.Shared.Values.OfType<Assets.Code.Objects.ObjectManager>()) objects.ObjectInstances.Clear();
            // Reset runs first, so Errors holds only what this start logs.
            UnityPlayer.Reset();
            Errors.Clear();
            Application.logMessageReceived += (message, stack, type) =>
            {
                // Only errors and exceptions count, each with its stack; warnings and plain logs
                // are ignored.
                if (type == LogType.Error || type == LogType.Exception) Errors.Add(message + "\n" + stack);
            };
            // These statics outlive scenes, so they are set back to a new player's values.
            GameManager.GameMode = GameMode.None;
            GameManager.AutoSaveMins = 15;
            GameManager.GameDifficulty = GameDifficulty.Normal;
        }

        /// <summary>A fresh player at the main menu (the splash skipped, as --skipsplash does).</summary>
        public static void Menu()
        {
            Empty();
            Boot.Start();
            Frames(1);
            // Ends the splash at once instead of waiting for it to run out.
            UnityEngine.Object.FindObjectOfType<SplashController>().SplashFinished();
            Until(() => SceneManager.GetSceneByName("MainMenuScene").isLoaded, "the main menu");
            Frames(2);
        }

        /// <summary>The menu's New button: MainScene waits at the seed panel.</summary>
        public static GameManager NewGameScene()
        {
            Menu();
            Click("New");
            // No wait for SceneReady here, because the scene stops at the seed panel.
            Until(() => GameManager.Instance != null && SceneManager.GetSceneByName("MainScene").isLoaded);
            return GameManager.Instance;
        }

        /// <summary>
        /// Menu → New → the seed panel's start button, then frames until the scene is ready and the frame in which the
        /// user interface shown at SceneReady starts; returns the GameManager.
        /// </summary>
        public static GameManager NewGame()
        {
            Menu();
            Click("New");
            Until(() => Scenes.LastBuilt == "MainScene" && GameManager.Instance != null && GameManager.GameMode == GameMode.New, "the new game's scene");
            Frames(2);
            // The seed panel's start button.
            Click("Translocate");
            Ready();
            UnityPlayer.Frame();
            return GameManager.Instance;
        }

        /// <summary>Menu → Prefab editor; frames until its small world is ready, and the frame in which the user interface shown at SceneReady starts.</summary>
        public static GameManager PrefabEditor()
        {
            Menu();
            Click("PrefabEditor");
            return Started(GameMode.PrefabEditor);
        }

        /// <summary>The prefab editor's world (four chunks) with every chunk Ready.</summary>
        public static GameManager Editor()
        {
            PrefabEditor();
            // Tests write terrain directly, so every chunk must be Ready first.
            Until(() => Engine.ChunkManager.Chunks.All(c => c.Ready), "the chunks");
            return GameManager.Instance;
        }

        /// <summary>
        /// The small world of the Kin, items, energy, environment, work, paths, zones, plants and animals tests: the
        /// prefab editor's world with the path flood fill that a new game runs.
        /// </summary>
        public static void Colony()
        {
            Editor();
            // Processing everything now means paths are known before the first Kin is placed.
            Engine.PathFloodFillManager.enabled = true;
            Engine.PathFloodFillManager.ForceProcessAll();
        }

        /// <summary>
        /// Frames until the main scene of that mode is built, then until it is ready, then the frame in which the user
        /// interface shown at SceneReady starts.
        /// </summary>
        public static GameManager Started(GameMode mode)
        {
            Until(() => Scenes.LastBuilt == "MainScene" && GameManager.Instance != null && GameManager.GameMode == mode, "the " + mode + " scene");
            Ready();
            UnityPlayer.Frame();
            return GameManager.Instance;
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
            // Throws when nothing by that name could be clicked, so a misnamed control fails
            // loudly.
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

        /// <summary>The object of that name under the (active) scene root, active or not.</summary>
        public static GameObject Go(string root, string name)
        {
            // GameObject.Find sees only active objects, so the root must be active; the search
            // below it includes inactive ones.
            var found = GameObject.Find(root).GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
            Assert.True(found != null, "no " + name + " under " + root);
            return found.gameObject;
        }

        /// <summary>The open cell on top of the terrain at x, z.</summary>
        public static Coordinate Ground(int x, int z)
        {
            HelperMethods.FindTopTerrainBlock(x, z, out Coordinate top);
            // One cell above the top terrain block.
            return top + Coordinate.Up;
        }

        /// <summary>How many of that item the colony's global inventory holds.</summary>
        public static int Stock(string item)
        {
            // Matched by definition name, summed over every stack.
            return Engine.GlobalInventory.Inventory.Where(i => i.Key.GetDefinition().Name == item).Sum(i => i.Value);
        }

        /// <summary>Frames until the condition holds; fails after Patience of wall-clock time.</summary>
        public static void Until(Func<bool> condition, string what = "the condition")
        {
            // Timed by the wall clock, because a frame may wait on the game's background threads.
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // The limit is checked only between frames, so one long frame can overrun it.
                if (clock.Elapsed > Patience) throw new TimeoutException("waited " + Patience.TotalSeconds + " s for " + what);
                Boot.Frame();
            }
        }

        /// <summary>Frames at a player's pace (Boot.Frame) until the condition holds, at most max of them; returns whether it held.</summary>
        public static bool Until(Func<bool> condition, int max)
        {
            for (int i = 0; i < max && !condition(); i++)
                Boot.Frame();
            // Checked once more, so a condition that holds after the last frame still passes; a
            // max of 0 only checks.
            return condition();
        }

        /// <summary>
        /// The same with the stand-in's frames (UnityPlayer.Frame), which take no wall-clock time: game time runs ahead
        /// of the game's worker threads.
        /// </summary>
        public static bool FastUntil(Func<bool> condition, int max = 1500)
        {
            for (int i = 0; i < max && !condition(); i++)
                UnityPlayer.Frame();
            // As in Until: the final check counts the last frame, and a max of 0 only checks.
            return condition();
        }
    }
}
