using System.IO;
using System.Linq;
using Assets.Code.Game;
using Assets.Code.UI;
using Assets.Code.Utility;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Saves
{
    [Collection("Player")]
    public class SaveLoadTests
    {
        [Fact]
        public void Q1_SaveWritesHeaderRootsAndThumbnail()
        {
            var name = "Q1 " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                World.PrefabEditor();
                var seed = GameManager.Instance.Seed;
                Ui.SaveAs(name);

                var info = JObject.Parse(File.ReadAllText(Ui.SaveFolder(name) + "/info.dat"));
                Assert.Equal(name, (string)info["Name"]);
                Assert.Equal(8, (int)info["MajorVersion"]);
                Assert.Equal(seed, (int)info["Seed"]);
                var items = info["Items"].Select(i => (string)i).ToArray();
                Assert.Contains("sg_GlobalInventory.dat", items);
                Assert.Contains("sg_Infinite Terrain.dat", items);
                Assert.All(items, f => Assert.True(File.Exists(Ui.SaveFolder(name) + "/" + f), f));
                Assert.True(File.Exists(Ui.SaveFolder(name) + "/thumbnail.png"));
                Assert.False(World.Go("Canvas", "SaveDialog").activeSelf);
            }
            finally
            {
                if (Directory.Exists(Ui.SaveFolder(name))) Directory.Delete(Ui.SaveFolder(name), true);
            }
        }

        [Fact]
        public void Q1_SavingOverAnExistingSaveAsksFirstAndEmptyNameTakesDefault()
        {
            var name = "Q1o " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            string fallback = null;
            try
            {
                World.PrefabEditor();
                Ui.SaveAs(name);
                var written = File.GetLastWriteTimeUtc(Ui.SaveFolder(name) + "/info.dat");
                Ui.SaveAs(name);
                Assert.True(World.Go("Canvas", "OverwriteDialog").activeSelf);
                Assert.Equal(written, File.GetLastWriteTimeUtc(Ui.SaveFolder(name) + "/info.dat"));
                World.Click("NoButton");
                World.Click("CloseButton");

                Ui.SaveAs("");
                fallback = Wiring.Get<Text>(World.Go("Canvas", "SaveDialog").GetComponent<SaveGameDialog>(), "placeholderText").text;
                Assert.StartsWith("SaveGame", fallback);
                Assert.True(File.Exists(Ui.SaveFolder(fallback) + "/info.dat"));
            }
            finally
            {
                foreach (var n in new[] { name, fallback })
                    if (n != null && Directory.Exists(Ui.SaveFolder(n))) Directory.Delete(Ui.SaveFolder(n), true);
            }
        }

        [Fact]
        public void Q2_LoadRestoresInventoryAndStartsLoadedGame()
        {
            var name = "Q2 " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                World.PrefabEditor();
                var dirt = Engine.BlockManager.CreateBlock("Dirt1");
                Engine.GlobalInventory.AddToInventory(dirt, 23);
                var count = Engine.GlobalInventory.ItemCount("Dirt1");
                var prefab = Host.Prefabs.Objects.First();
                Assets.Code.Forge.NetworkedInstanceHelper.Instance.RequestCreateObject(Engine.BlockManager.GetDefinition(prefab.name).BlockID, new Coordinate(2, 12, -4), 90);
                UnityPlayer.Frame(); // the request reaches the server through its RPC
                var placed = Engine.ObjectTracker.TrackedObjects.Last();
                var rotation = placed.transform.Find("RotationPoint").localRotation;
                // a grown fruit tree in fruit: its model (and the fruit on it) comes back with it
                var apple = Game.Tests.Plants.Garden.Sow(Game.Tests.Plants.Garden.Crop("Apple Tree"), World.Ground(0, 0));
                apple.ForceGrow();
                apple.ForceGrow();
                UnityPlayer.Frame();
                Ui.SaveAs(name);

                World.Menu();
                Ui.PickSave(name);
                World.Click("LoadGameButton");
                Ui.Until(() => GameManager.SceneReady, 3000);
                Assert.Equal(GameMode.LoadGame, GameManager.GameMode);
                Assert.Equal(name, GameManager.SaveGameName);
                Assert.Equal(count, Engine.GlobalInventory.ItemCount("Dirt1"));
                var restored = Engine.ObjectTracker.transform.Cast<Transform>().Single(o => o.name.StartsWith(prefab.name));
                Assert.Equal(new Vector3(2, 12, -4), restored.transform.position);
                Assert.NotEqual(Quaternion.identity, rotation);
                Assert.Equal(rotation, restored.Find("RotationPoint").localRotation);
                UnityPlayer.Frames(2);
                var tree = Engine.ObjectTracker.transform.Cast<Transform>().Single(o => o.name.StartsWith("Apple Tree"));
                Assert.NotNull(tree.GetComponentInChildren<Assets.Code.Commands.Actions.ChopAction>());
                Assert.True(tree.FindChildRecursive("Fruit", true).Find("Apple").gameObject.activeSelf);
                Assert.Empty(World.Errors);
            }
            finally
            {
                if (Directory.Exists(Ui.SaveFolder(name))) Directory.Delete(Ui.SaveFolder(name), true);
            }
        }

        [Fact]
        public void Q2_OlderSaveVersionAsksBeforeLoading()
        {
            var name = "Q2v " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                World.PrefabEditor();
                Ui.SaveAs(name);
                var info = JObject.Parse(File.ReadAllText(Ui.SaveFolder(name) + "/info.dat"));
                info["MajorVersion"] = 7;
                File.WriteAllText(Ui.SaveFolder(name) + "/info.dat", info.ToString());

                World.Menu();
                Ui.PickSave(name);
                var load = World.Go("Canvas", "LoadGameButton").GetComponent<Button>();
                Assert.True(load.interactable);
                World.Click("LoadGameButton");
                Assert.False(load.interactable);
                Assert.NotEqual(GameMode.LoadGame, GameManager.GameMode);
                World.Click("CancelButton");
                Assert.True(load.interactable);
                Assert.DoesNotContain(GameObject.Find("Canvas").GetComponentsInChildren<Button>(), b => b.name == "OkButton");

                World.Click("LoadGameButton");
                World.Click("OkButton");
                Assert.Equal(GameMode.LoadGame, GameManager.GameMode);
                Assert.Equal(name, GameManager.SaveGameName);
            }
            finally
            {
                if (Directory.Exists(Ui.SaveFolder(name))) Directory.Delete(Ui.SaveFolder(name), true);
            }
        }

        [Fact]
        public void Q3_DeleteSaveAsksThenRemovesFolderAndEntry()
        {
            var name = "Q3 " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                World.PrefabEditor();
                Ui.SaveAs(name);
                World.Menu();
                World.Click("Load");
                var entry = World.Go("Canvas", "ExistingSaves").GetComponentsInChildren<EventTrigger>().First(t => t.GetComponentInChildren<Text>().text == name);
                entry.transform.Find("DeleteButton").GetComponent<Button>().onClick.Invoke();
                World.Click("CancelButton");
                Assert.True(Directory.Exists(Ui.SaveFolder(name)));

                entry.transform.Find("DeleteButton").GetComponent<Button>().onClick.Invoke();
                Assert.True(World.Go("Canvas", "DeleteConfirmDialog").activeSelf);
                World.Click("OKButton");
                Assert.False(Directory.Exists(Ui.SaveFolder(name)));
                Assert.False(World.Go("Canvas", "DeleteConfirmDialog").activeSelf);
                Assert.DoesNotContain(name, Ui.Texts(World.Go("Canvas", "ExistingSaves").transform));
            }
            finally
            {
                if (Directory.Exists(Ui.SaveFolder(name))) Directory.Delete(Ui.SaveFolder(name), true);
            }
        }
    
        [Fact]
        public void Q4_AutosaveEveryIntervalKeepsFiveNewest()
        {
            var name = "Q4 " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            var old = Enumerable.Range(0, 6).Select(i => Ui.SaveFolder("autosave_q4_" + i)).ToArray();
            try
            {
                Ui.LoadedGame(name);
                for (int i = 0; i < old.Length; i++)
                {
                    Directory.CreateDirectory(old[i]);
                    File.WriteAllText(old[i] + "/info.dat", "{\"Name\":\"old\"}");
                    File.SetLastWriteTime(old[i] + "/info.dat", System.DateTime.Now.AddDays(-10 + i));
                }
                var before = Directory.GetDirectories(GameSettings.SaveGameRoot, "Autosave_*");
                GameManager.AutoSaveMins = 1;
                UnityPlayer.Frames(2990); // 59.8 s
                Assert.Equal(before, Directory.GetDirectories(GameSettings.SaveGameRoot, "Autosave_*"));
                UnityPlayer.Frames(20);
                var made = Directory.GetDirectories(GameSettings.SaveGameRoot, "Autosave_*").Except(before).ToArray();
                Assert.Single(made);
                Assert.True(File.Exists(made[0] + "/sg_GlobalInventory.dat"));
                Assert.Equal(old.Skip(2), old.Where(Directory.Exists));
            }
            finally
            {
                GameManager.AutoSaveMins = 15;
                foreach (var d in old.Concat(new[] { Ui.SaveFolder(name) }).Concat(Directory.GetDirectories(GameSettings.SaveGameRoot, "Autosave_*")))
                    if (Directory.Exists(d)) Directory.Delete(d, true);
            }
        }
    }
}
