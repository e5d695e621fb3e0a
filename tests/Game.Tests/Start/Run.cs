using System;
using System.Linq;
using Assets.Code.Game;
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests.Start
{
    /// <summary>
    /// The World starts used by the start, menu and world-generation tests, with the game's session statics put back
    /// (a player starts with them at their defaults), a new game stopped at its seed panel, and field access.
    /// </summary>
    public static class Run
    {
        public static void Menu()
        {
            GameManager.GameMode = GameMode.None;
            GameManager.AutoSaveMins = 15;
            GameManager.GameDifficulty = GameDifficulty.Normal;
            World.Menu();
        }

        /// <summary>The menu's New button: MainScene waits at the seed panel.</summary>
        public static GameManager NewGameScene()
        {
            Menu();
            Click("New");
            Until(() => GameManager.Instance != null && SceneManager.GetSceneByName("MainScene").isLoaded);
            return GameManager.Instance;
        }

        public static GameManager PrefabEditor()
        {
            Menu();
            Click("PrefabEditor");
            World.Ready();
            UnityPlayer.Frame();
            return GameManager.Instance;
        }

        public static void Until(Func<bool> done)
        {
            World.Until(done, "the condition");
        }

        public static void Click(string name)
        {
            World.Click(name);
        }

        /// <summary>The object of that name under the (active) scene root, active or not.</summary>
        public static GameObject Go(string root, string name)
        {
            var found = GameObject.Find(root).GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
            Assert.True(found != null, "no " + name + " under " + root);
            return found.gameObject;
        }

        public static T Field<T>(object target, string name)
        {
            return Wiring.Get<T>(target, name);
        }
    }
}
