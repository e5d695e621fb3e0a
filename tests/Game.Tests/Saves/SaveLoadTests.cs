using System.IO;
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.UI;
using Assets.Code.Utility;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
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
                // the weather and the research under way are saved with the world
                Object.FindObjectOfType<Assets.Code.World.Weather>().DebugSetWeather(Assets.Code.World.WeatherType.Foggy);
                Assets.Code.Objects.ResearchTree.Instance.SetActiveCategory("Water");
                Ui.SaveAs(name);

                World.Menu();
                GameManager.WorldSize = WorldSize.Small; // as a fresh process has it
                Ui.PickSave(name);
                World.Click("LoadGameButton");
                Ui.Until(() => GameManager.SceneReady, 3000);
                Assert.Equal(GameMode.LoadGame, GameManager.GameMode);
                Assert.Equal(WorldSize.PrefabEditor, Engine.ChunkManager.WorldSize);
                Assert.Equal(WorldSize.PrefabEditor, GameManager.WorldSize);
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
                Assert.Equal(Assets.Code.World.WeatherType.Foggy, Object.FindObjectOfType<Assets.Code.World.Weather>().WeatherType);
                Assert.Equal("Water", Assets.Code.Objects.ResearchTree.Instance.ActiveCategory.ToString());
                Assert.Empty(World.Errors);
            }
            finally
            {
                if (Directory.Exists(Ui.SaveFolder(name))) Directory.Delete(Ui.SaveFolder(name), true);
            }
        }

        [Fact]
        public void Q2_KinKeepTheirPartnersAndDieAfterALoad()
        {
            var name = "Q2k " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                World.Colony();
                var kin = Game.Tests.Kin.Folk.Spawn(2);
                kin[0].AssignPartner(kin[1].gameObject);
                var names = kin.Select(k => k.FullName).ToArray();
                Ui.SaveAs(name);

                World.Menu();
                Ui.PickSave(name);
                World.Click("LoadGameButton");
                World.Started(GameMode.LoadGame);
                var loaded = names.Select(n => Object.FindObjectsOfType<KinInfo>().Single(k => k.FullName == n)).ToArray();
                Assert.Same(loaded[1].gameObject, loaded[0].Partner);
                Assert.Same(loaded[0].gameObject, loaded[1].Partner);

                // the tombstones are the prefab's: a Kin dying after the load gets one
                loaded[0].SetAge(88.995f);
                Time.timeScale = 10;
                Assert.True(World.FastUntil(() => loaded[0].Health.Status == HealthState.Dead, 400));
                Time.timeScale = 1;
                Assert.NotNull(loaded[0].transform.Find("Tombstone"));
                Assert.Empty(World.Errors);
            }
            finally
            {
                Time.timeScale = 1;
                Ui.DeleteSave(name);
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
                Ui.SaveAs(name + "b"); // listed first, as the newer
                World.Menu();
                World.Click("Load");
                World.Click(name + "/DeleteButton");
                World.Click("CancelButton");
                Assert.True(Directory.Exists(Ui.SaveFolder(name)));

                World.Click(name + "/DeleteButton");
                Assert.True(World.Go("Canvas", "DeleteConfirmDialog").activeSelf);
                World.Click("OKButton");
                Assert.False(Directory.Exists(Ui.SaveFolder(name)));
                Assert.True(Directory.Exists(Ui.SaveFolder(name + "b")));
                Assert.False(World.Go("Canvas", "DeleteConfirmDialog").activeSelf);
                Assert.DoesNotContain(name, Ui.Texts(World.Go("Canvas", "ExistingSaves").transform));
            }
            finally
            {
                Ui.DeleteSave(name);
                Ui.DeleteSave(name + "b");
            }
        }
    }
}
