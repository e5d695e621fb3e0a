/*
 * Checks that a game saved and loaded again keeps its state. It covers the files a save writes,
 * the overwrite and delete prompts, default and slashed names, and the world brought back:
 * inventory, placed objects, plants, weather, research, and Kin, farms, quarries, mine drags,
 * cots, batteries, craft queues and illness in progress. Each test takes a fresh name, test plus
 * six hex digits of a new Guid, and deletes that save in finally, so a failed assert leaves no
 * folder behind. Reload carries a game through the in-game save and the main menu's load. Place,
 * Raised and LettuceFarm build the objects and working Kin that the load must bring back.
 */
using System.IO;
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.Objects;
using Assets.Code.UI;
using Assets.Code.Utility;
using Assets.Code.Zones;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Saves
{
    /// <summary>
    /// Shares the Player collection with the design tests, so xUnit runs none of these in parallel
    /// with them.
    /// </summary>
    [Collection("Player")]
    public class SaveLoadTests
    {
        /// <summary>The game saved under that name from the in-game menu, then loaded from the main menu.</summary>
        static void Reload(string name)
        {
            // The steps run in order: the save is written and the game is left for the main menu
            // before the save is picked there and its load button is clicked.
            Ui.SaveAs(name);
            World.Menu();
            Ui.PickSave(name);
            World.Click("LoadGameButton");
            World.Started(GameMode.LoadGame);
        }

        /// <summary>An object placed as the game places one (NetworkedInstanceHelper): an instance of its prefab, tracked.</summary>
        static GameObject Place(string name)
        {
            // The new instance is moved onto the ground cell at (3, 3) and given to the object
            // tracker, whose file the save writes. One frame passes before it is returned.
            var go = Object.Instantiate(Engine.ObjectManager.GetPrefabFromName(name));
            go.transform.position = World.Ground(3, 3).ToVector3();
            Engine.ObjectTracker.TrackObject(go);
            UnityPlayer.Frame();
            return go;
        }

        /// <summary>
        /// A settled Kin given that work and its tool, on that many layers of dirt above the ground a loaded game generates
        /// (a load makes the world again, not the editor's flat floor, and puts back the blocks changed in it); the top lower
        /// than 48 where a drag must reach it (a selection is not dragged from y 32 up).
        /// </summary>
        static KinInfo Raised(int layers, KinInfo.WorkType work, string tool, int top = 48)
        {
            World.Colony();
            var terrain = Engine.TerrainEntity;
            // Fills a 17 by 17 square, x and z from -8 to 8, for y from top - layers to top - 1.
            // Raised(1, …) fills y 47 only, Raised(4, …) fills y 44 to 47, and Raised(1, …, 30)
            // fills y 29.
            for (int y = top - layers; y < top; y++)
                for (int x = -8; x <= 8; x++)
                    for (int z = -8; z <= 8; z++)
                        terrain[x, y, z] = Engine.BlockManager.CreateBlock("Dirt1");
            // A single FinishedModifying call covers the whole filled range after the loops. The
            // forced flood fill runs before the Kin is settled on the new dirt.
            terrain.FinishedModifying(new Coordinate(-8, top - layers, -8), new Coordinate(8, top - 1, 8), UpdateInfo.Delta);
            Engine.PathFloodFillManager.ForceProcessAll();
            var kin = Game.Tests.Work.Colony.Settle(1)[0];
            // The Kin stands at y top, on the highest dirt layer at top - 1.
            kin.transform.position = new Vector3(0, top, 0);
            // The tool may be null, as the research test passes.
            Game.Tests.Work.Colony.Allocate(kin, work, tool);
            return kin;
        }

        /// <summary>A farm zone over that range, sown with lettuce and farmed by that Kin.</summary>
        static void LettuceFarm(KinInfo kin, CoordinateRange range)
        {
            var farm = Game.Tests.Zones.ZoneTests.Zone("FarmZone", range).GetComponent<FarmZoneManager>();
            farm.SetSeed(Engine.BlockManager.CreateBlock("Lettuce Seed"));
            farm.AssignFarmer(kin.gameObject);
        }

        [Fact]
        public void SaveWritesHeaderRootsAndThumbnail()
        {
            // Six hex digits of a new Guid keep each run's save apart from any other save in the
            // folder.
            var name = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                World.PrefabEditor();
                // The seed is read before saving so it can be compared with the one info.dat
                // records.
                var seed = GameManager.Instance.Seed;
                Ui.SaveAs(name);

                var info = JObject.Parse(File.ReadAllText(Ui.SaveFolder(name) + "/info.dat"));
                Assert.Equal(name, (string)info["Name"]);
                Assert.Equal(8, (int)info["MajorVersion"]);
                Assert.Equal(seed, (int)info["Seed"]);
                // Items lists the sg_ files the save wrote. Each one must exist in the folder, and
                // the file name is the assert's message when one is missing.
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
        public void SavingOverAnExistingSaveAsksFirstAndEmptyNameTakesDefault()
        {
            var name = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            string fallback = null;
            try
            {
                World.PrefabEditor();
                Ui.SaveAs(name);
                // The write time of info.dat is kept so the second save can be shown to have
                // written nothing.
                var written = File.GetLastWriteTimeUtc(Ui.SaveFolder(name) + "/info.dat");
                Ui.SaveAs(name);
                // Saving the same name again stops at the OverwriteDialog, and info.dat keeps its
                // earlier write time, so nothing is written before an answer is given.
                Assert.True(World.Go("Canvas", "OverwriteDialog").activeSelf);
                Assert.Equal(written, File.GetLastWriteTimeUtc(Ui.SaveFolder(name) + "/info.dat"));
                World.Click("NoButton");
                World.Click("CloseButton");

                // An empty name saves under the dialog's placeholder text, which starts with
                // SaveGame. That text is read back so finally can delete its folder as well.
                Ui.SaveAs("");
                fallback = Wiring.Get<Text>(World.Go("Canvas", "SaveDialog").GetComponent<SaveGameDialog>(), "placeholderText").text;
                Assert.StartsWith("SaveGame", fallback);
                Assert.True(File.Exists(Ui.SaveFolder(fallback) + "/info.dat"));
            }
            finally
            {
                // fallback stays null when the test fails before it is read, and the null check
                // skips it.
                foreach (var n in new[] { name, fallback })
                    if (n != null && Directory.Exists(Ui.SaveFolder(n))) Directory.Delete(Ui.SaveFolder(n), true);
            }
        }

        [Fact]
        public void LoadRestoresInventoryAndStartsLoadedGame()
        {
            var name = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                World.PrefabEditor();
                var dirt = Engine.BlockManager.CreateBlock("Dirt1");
                Engine.GlobalInventory.AddToInventory(dirt, 23);
                // The count is read after adding, so the check after the load holds whatever Dirt1
                // the stock had before the 23.
                var count = Engine.GlobalInventory.ItemCount("Dirt1");
                var prefab = Host.Prefabs.Objects.First();
                Assets.Code.Forge.NetworkedInstanceHelper.Instance.RequestCreateObject(Engine.BlockManager.GetDefinition(prefab.name).BlockID, new Coordinate(2, 12, -4), 90);
                UnityPlayer.Frame(); // the request reaches the server through its RPC
                // The newest tracked object is the one just requested. Its RotationPoint's local
                // rotation is kept to compare after the load.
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
                // Waits for the scene to be ready, with 3000 as the limit.
                Ui.Until(() => GameManager.SceneReady, 3000);
                Assert.Equal(GameMode.LoadGame, GameManager.GameMode);
                // Both sizes read PrefabEditor, the size of the saved world, not the Small size
                // set before the load.
                Assert.Equal(WorldSize.PrefabEditor, Engine.ChunkManager.WorldSize);
                Assert.Equal(WorldSize.PrefabEditor, GameManager.WorldSize);
                Assert.Equal(name, GameManager.SaveGameName);
                Assert.Equal(count, Engine.GlobalInventory.ItemCount("Dirt1"));
                // Single by name prefix: the load must bring back exactly one instance of the
                // prefab, at the position it was requested at.
                var restored = Engine.ObjectTracker.transform.Cast<Transform>().Single(o => o.name.StartsWith(prefab.name));
                Assert.Equal(new Vector3(2, 12, -4), restored.transform.position);
                // The rotation from before the save is not the identity, so the match that follows
                // shows that the turn of 90 was kept and not that both rotations were left at the
                // default.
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
        public void KinKeepTheirPartnersAndDieAfterALoad()
        {
            var name = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                World.Colony();
                var kin = Game.Tests.Kin.Folk.Spawn(2);
                kin[0].AssignPartner(kin[1].gameObject);
                // Two Kin may draw the same name, so each is matched by its Identifier ID across
                // the load.
                var ids = kin.Select(k => k.GetComponent<Assets.Code.Persistence.Identifier>().ID).ToArray(); // two may draw the same name
                Reload(name);
                var loaded = ids.Select(id => Object.FindObjectsOfType<KinInfo>().Single(k => k.GetComponent<Assets.Code.Persistence.Identifier>().ID == id)).ToArray();
                // Partners are checked both ways, though before the save only kin[0] was given
                // one.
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
                // Reset here as well, so a failed wait does not leave the game running at ten
                // times speed for the tests that follow.
                Time.timeScale = 1;
                Ui.DeleteSave(name);
            }
        }

        [Fact]
        public void AFarmBeingTilledIsTilledAndPlantedAfterALoad()
        {
            var name = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                // A farmer with a hoe on one dirt layer at y 47. The soil is the top block of the
                // column at (3, 2).
                var kin = Raised(1, KinInfo.WorkType.FarmingCrops, "Hoe");
                HelperMethods.FindTopTerrainBlock(3, 2, out Coordinate soil);
                LettuceFarm(kin, new CoordinateRange(soil, soil));
                Assert.True(World.Until(() => kin.GetComponent<CommandQueue>().CurrentCommand != null, 1500)); // the farmer sets off to till
                Reload(name);

                // The KinInfo from before the save belonged to the world the load replaced, so the
                // loaded Kin is found again.
                kin = Object.FindObjectOfType<KinInfo>(); // still at its work
                // The till is the Kin's current command after the load, not only a job waiting to
                // be taken.
                Assert.Equal(ActionType.Till, kin.GetComponent<CommandQueue>().CurrentCommand.Action.ActionType);
                Time.timeScale = 20f;
                Assert.True(World.Until(() => Engine.TerrainEntity[soil].GetDefinition().Name == "Tilled Dirt", 1500));
                // Once tilled, the lettuce has to come up in the cell above the soil.
                Assert.True(World.Until(() => Assets.Code.Plants.PlantMasterController.Instance.GetPlantAt(soil + Coordinate.Up) != null, 1500));
                Assert.Empty(World.Errors);
            }
            finally
            {
                Ui.DeleteSave(name);
            }
        }

        [Fact]
        public void AFarmsPlantingsTheFarmerHoldsAndThoseWaitingArePlantedWithItsCropAfterALoad()
        {
            var name = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                var kin = Raised(1, KinInfo.WorkType.FarmingCrops, "Hoe");
                HelperMethods.FindTopTerrainBlock(3, 2, out Coordinate soil);
                // Two neighbouring cells are already tilled, so the farm has only planting left.
                // One FinishedModifying call covers both cells.
                var cells = new[] { soil, soil + new Coordinate(1, 0, 0) };
                foreach (var c in cells) Engine.TerrainEntity[c] = Engine.BlockManager.CreateBlock("Tilled Dirt");
                Engine.TerrainEntity.FinishedModifying(cells[0], cells[1], UpdateInfo.Delta);
                // One seed for each cell.
                Engine.GlobalInventory.AddToInventory("Lettuce Seed", 2);
                LettuceFarm(kin, new CoordinateRange(cells[0], cells[1]));
                // the farmer sets off to plant one cell, the other's planting waits for it
                Assert.True(World.Until(() => kin.GetComponent<CommandQueue>().CurrentCommand?.Action is PlantAction
                    && Engine.WorkAllocator.Commands.Count(c => c.Action is PlantAction) == 2, 1500));
                Reload(name);

                Time.timeScale = 20f;
                // The ?. keeps the check false until a plant stands above each cell, and both
                // plants must be Lettuce.
                Assert.True(World.Until(() => cells.All(c => Assets.Code.Plants.PlantMasterController.Instance.GetPlantAt(c + Coordinate.Up)?.PlantName == "Lettuce"), 1500));
                Assert.Empty(World.Errors);
            }
            finally
            {
                Ui.DeleteSave(name);
            }
        }

        [Fact]
        public void AQuarryUnderWayIsMinedToItsDepthAfterALoad()
        {
            var name = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                // Four dirt layers, y 44 to 47, for a quarry set three deep on the top block at
                // (3, 3).
                var kin = Raised(4, KinInfo.WorkType.LabouringMining, "Pick");
                HelperMethods.FindTopTerrainBlock(3, 3, out Coordinate top);
                var quarry = Game.Tests.Zones.ZoneTests.Zone("QuarryZone", new CoordinateRange(top, top)).GetComponent<QuarryZoneManager>();
                quarry.AssignKin(kin.gameObject);
                quarry.SetMiningDepth(3);
                Time.timeScale = 5f;
                Assert.True(World.Until(() => quarry.LaddersConsumed == 1, 3000)); // its top layer mined
                Reload(name);

                Time.timeScale = 5f;
                // The wait ends when no QuarryZoneManager is left, once the zone is done with its
                // depth.
                Assert.True(World.Until(() => Object.FindObjectOfType<QuarryZoneManager>() == null, 3000));
                // The iterator covers top, top - 1 and top - 2, the three layers of a depth of 3,
                // and all of them must be empty.
                Assert.All(new CubicIterator(top + Coordinate.Down * 2, top), c => Assert.True(Engine.TerrainEntity[c].Empty));
                // a ladder for each layer below the first at the quarry's corner, the one placed before the save kept by the load
                var ladders = Engine.ObjectTracker.transform.Cast<Transform>().Where(o => o.name.StartsWith("Ladder"));
                // Sorted highest first, so the order of the tracker's children does not matter:
                // one ladder at top and one at top - 1.
                Assert.Equal(new[] { top.ToVector3(), (top + Coordinate.Down).ToVector3() }, ladders.Select(l => l.position).OrderByDescending(p => p.y));
                Assert.Empty(World.Errors);
            }
            finally
            {
                Ui.DeleteSave(name);
            }
        }

        [Fact]
        public void AMineDragSavedBeforeItIsDoneIsShownAndMinedToTheEndAfterALoad()
        {
            var name = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                // With a top of 30, the dirt is at y 29 and the Kin stands at y 30.
                Raised(1, KinInfo.WorkType.LabouringMining, "Pick", 30);
                Game.Tests.Building.Tool.View(new Vector3(3, 29, 3), 0, 89, 14);
                // Picks the Mine tool, then drags across the tops of the y 29 blocks from (2.5,
                // 2.5) to (4.5, 3.5) in x and z.
                GameObject.Find("MasterIconPanel").transform.Find("Mine").GetComponent<Button>().onClick.Invoke();
                UnityPlayer.Frame();
                Game.Tests.Building.DragTests.Drag(Camera.main.WorldToScreenPoint(new Vector3(2.5f, 29.99f, 2.5f)), Camera.main.WorldToScreenPoint(new Vector3(4.5f, 29.99f, 3.5f)));
                // The drag covers x 2 to 4 and z 2 to 3 at y 29: six blocks.
                var blocks = new CubicIterator(new Coordinate(2, 29, 2), new Coordinate(4, 29, 3)).ToArray();
                Reload(name);

                var selection = Object.FindObjectOfType<Assets.Code.UI.Selection.SelectionManager>(); // its markers shown again
                // Markers are expected only on those blocks still standing at the load. Both sides
                // are put in the same X-then-Z order so the sequences can be compared.
                Assert.Equal(blocks.Where(c => !Engine.TerrainEntity[c].Empty).OrderBy(c => c.X).ThenBy(c => c.Z), selection.ChildObjects.OrderBy(c => c.X).ThenBy(c => c.Z));
                Time.timeScale = 10f;
                // Every one of the six blocks must be mined out within the wait.
                Assert.True(World.Until(() => blocks.All(c => Engine.TerrainEntity[c].Empty), 6000));
                Assert.True(World.Until(() => selection == null, 200)); // the designation goes once done
                Assert.Empty(World.Errors);
            }
            finally
            {
                Ui.DeleteSave(name);
            }
        }

        [Fact]
        public void AKinsShareOfAMineDragThatItCannotReachAfterALoadIsDroppedAndTheRestIsMined()
        {
            var name = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                var kin = Raised(1, KinInfo.WorkType.LabouringMining, "Pick", 30);
                kin.transform.position = new Vector3(-4, 30, -4); // away from the places to work the drag's blocks from
                Game.Tests.Building.Tool.View(new Vector3(3, 29, 3), 0, 89, 14);
                GameObject.Find("MasterIconPanel").transform.Find("Mine").GetComponent<Button>().onClick.Invoke();
                UnityPlayer.Frame();
                Game.Tests.Building.DragTests.Drag(Camera.main.WorldToScreenPoint(new Vector3(2.5f, 29.99f, 2.5f)), Camera.main.WorldToScreenPoint(new Vector3(4.5f, 29.99f, 3.5f)));
                var queue = kin.GetComponent<CommandQueue>();
                // The Kin must take a Mine command from the drag before its block can be walled
                // in.
                Assert.True(World.Until(() => queue.CurrentCommand?.Action.ActionType == ActionType.Mine, 500));
                // the Kin's block walled in as it sets off: no place to work it from is left
                var held = queue.CurrentCommand.TargetObject.transform.position.ToCoordinate();
                // Every empty cell in the 3 by 3 by 3 cube around the held block becomes Stone1.
                // Cells already filled stay as they are.
                foreach (var c in new CubicIterator(held - Coordinate.One, held + Coordinate.One).Where(c => Engine.TerrainEntity[c].Empty))
                    Engine.TerrainEntity[c] = Engine.BlockManager.CreateBlock("Stone1");
                // One FinishedModifying call covers the whole cube.
                Engine.TerrainEntity.FinishedModifying(held - Coordinate.One, held + Coordinate.One, UpdateInfo.Delta);
                Reload(name);

                Time.timeScale = 10f;
                // The other five of the six cells. The walled-in block is not waited for; the rest
                // must still be mined.
                var rest = new CubicIterator(new Coordinate(2, 29, 2), new Coordinate(4, 29, 3)).Where(c => c != held).ToArray();
                Assert.True(World.Until(() => rest.All(c => Engine.TerrainEntity[c].Empty), 6000));
                Assert.Empty(World.Errors);
            }
            finally
            {
                Ui.DeleteSave(name);
            }
        }

        [Fact]
        public void AResearchUnderWayGoesOnAtTheDeskAfterALoad()
        {
            var name = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                Raised(1, KinInfo.WorkType.Research, null); // the Kin and its desk on ground a load makes again
                Engine.GlobalInventory.AddToInventory("Roast Chicken", 5);
                Place("ResearchDesk");
                ResearchTree.Instance.SetActiveCategory("Furniture");
                Time.timeScale = 10;
                // An elapsed time of 20 or more on a ResearchAction shows the research had begun
                // and run for a while before the save.
                Assert.True(World.Until(() => Object.FindObjectOfType<ResearchAction>() != null && Wiring.Get<float>(Object.FindObjectOfType<ResearchAction>(), "_elapsed") >= 20, 3000));
                Reload(name);

                // the same research, 20 s in, by the same Kin at the desk, and it goes on
                var research = Object.FindObjectOfType<ResearchAction>();
                // After the load the action is started, its elapsed time is back at 20, and the
                // Kin's queue holds this very action.
                Assert.True(research.Started);
                Assert.Equal(20f, Wiring.Get<float>(research, "_elapsed"));
                Assert.True(Object.FindObjectOfType<KinInfo>().GetComponent<CommandQueue>().HasAction(research));
                // the desk's research goes on (the Kin may leave the desk a moment, and take it up again afresh)
                var performed = 0;
                // Counting starts here, so only research performed after the load lets the wait
                // pass.
                ResearchTree.Instance.OnResearchPerformed += () => performed++;
                Assert.True(World.Until(() => performed > 0, 3000));
            }
            finally
            {
                Ui.DeleteSave(name);
            }
        }

        [Fact]
        public void ABabyInACotIsStillThereAfterALoad()
        {
            var name = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                World.Colony();
                var kin = Game.Tests.Kin.Folk.Spawn(2);
                var cot = Place("Cot").GetComponent<Code.Relationships.CotController>();
                cot.DepositBabby(kin[0].gameObject, kin[1].gameObject);
                // The private elapsed value is set to 1000 before the save. After the load the cot
                // reports the baby as 6 months old.
                Wiring.Set(cot, "elapsed", 1000f);
                var baby = cot.BabbyName;
                Reload(name);

                cot = Object.FindObjectOfType<Code.Relationships.CotController>();
                Assert.True(cot.HasBabby);
                Assert.Equal(baby, cot.BabbyName);
                Assert.Equal(6, cot.BabbyAgeMonths);
                // The cot's BabbyHolder has exactly one child again after the load.
                Assert.Equal(1, cot.transform.Find("BabbyHolder").childCount);
            }
            finally
            {
                Ui.DeleteSave(name);
            }
        }

        [Fact]
        public void ABatteryKeepsItsChargeThroughALoad()
        {
            var name = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                World.Colony();
                // The stored energy is set through the private field. The load must give back the
                // same 445 through StoredEnergy.
                Wiring.Set(Place("Battery").GetComponent<Assets.Code.Energy.EnergyStorage>(), "currentStorageEnergy", 445f);
                Reload(name);

                Assert.Equal(445f, Object.FindObjectOfType<Assets.Code.Energy.EnergyStorage>().StoredEnergy);
            }
            finally
            {
                Ui.DeleteSave(name);
            }
        }

        [Fact]
        public void AQueuedCraftIsStillQueuedAfterALoad()
        {
            var name = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                World.Colony();
                // The bench's CraftingManager is reached by reflection, and one FenceWhiteRight is
                // put in its queue.
                Game.Tests.Kin.Folk.Call(Make.Get(Place("CraftingBench"), "CraftingManager"), "EnqueueItem", "FenceWhiteRight");
                Reload(name);

                // The queue after the load holds that one item and nothing more.
                Assert.Equal(new[] { "FenceWhiteRight" }, Wiring.Get<string[]>(Object.FindObjectOfType(Make.T("CraftingManager")), "queuedItems"));
            }
            finally
            {
                Ui.DeleteSave(name);
            }
        }

        [Fact]
        public void ASickKinIsStillSickAfterALoad()
        {
            var name = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                World.Colony();
                Game.Tests.Kin.Folk.Spawn(1);
                Game.Tests.Kin.Folk.Chat("/idkfa");
                Game.Tests.Kin.Folk.Chat("/inflict");
                Game.Tests.Kin.Folk.Seconds(6.1f); // the cold 6 s in (the controller updates it every 3 s)
                Reload(name);

                // the same cold, as far in, and it goes on
                var kin = Object.FindObjectOfType<KinInfo>();
                // The first entry in the disease component's private list is the cold the chat
                // command gave.
                var cold = Wiring.Get<System.Collections.IList>(kin.Disease, "_diseases")[0];
                Assert.Equal("Sick", kin.Health.GetOverallStatus());
                Assert.Equal(1.5f, kin.Disease.ComputeFatigueModifier(), 3);
                // The clock reads between 6 and 7. The 6.1 s before the save, counted in steps of
                // 3 s, read 6, and after 3.1 s more it reads 9.
                Assert.InRange(Wiring.Get<float>(cold, "_elapsedTime"), 6f, 7f);
                Game.Tests.Kin.Folk.Seconds(3.1f);
                Assert.InRange(Wiring.Get<float>(cold, "_elapsedTime"), 9f, 10f);
                Assert.Empty(World.Errors);
            }
            finally
            {
                Ui.DeleteSave(name);
            }
        }

        [Fact]
        public void AnObjectWhosePrefabIsGoneIsLeftOutAndTheRestLoads()
        {
            var name = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                World.PrefabEditor();
                var prefab = Host.Prefabs.Objects.First();
                // Placed unturned this time, at (2, 12, -4).
                Assets.Code.Forge.NetworkedInstanceHelper.Instance.RequestCreateObject(Engine.BlockManager.GetDefinition(prefab.name).BlockID, new Coordinate(2, 12, -4), 0);
                UnityPlayer.Frame();
                Engine.GlobalInventory.AddToInventory(Engine.BlockManager.CreateBlock("Dirt1"), 23);
                // The count is read after adding, to compare with the stock after the damaged save
                // loads.
                var count = Engine.GlobalInventory.ItemCount("Dirt1");
                Ui.SaveAs(name);
                var file = Ui.SaveFolder(name) + "/sg_ObjectTracker.dat";
                var json = JObject.Parse(File.ReadAllText(file));
                // $..PrefabID finds the field at any depth. Only the values naming this prefab are
                // changed, and NotEmpty makes sure the edit found at least one.
                var ids = json.SelectTokens("$..PrefabID").OfType<JValue>().Where(v => (string)v == prefab.name).ToList();
                Assert.NotEmpty(ids);
                ids.ForEach(v => v.Value = "Gone");
                File.WriteAllText(file, json.ToString());

                World.Menu();
                Ui.PickSave(name);
                World.Click("LoadGameButton");
                Ui.Until(() => GameManager.SceneReady, 3000);
                // The object is left out, the rest of the save still loads (the Dirt1 count
                // holds), and the debug window's last line reports errors during loading.
                Assert.DoesNotContain(Engine.ObjectTracker.transform.Cast<Transform>(), o => o.name.StartsWith(prefab.name));
                Assert.Equal(count, Engine.GlobalInventory.ItemCount("Dirt1"));
                var log = Wiring.Get<Transform>(Engine.DebugWindow, "contentParent").GetComponentsInChildren<Text>(true).Last().text;
                Assert.EndsWith("Errors occured during loading game", log);
            }
            finally
            {
                if (Directory.Exists(Ui.SaveFolder(name))) Directory.Delete(Ui.SaveFolder(name), true);
            }
        }

        [Fact]
        public void OlderSaveVersionAsksBeforeLoading()
        {
            var name = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                World.PrefabEditor();
                Ui.SaveAs(name);
                var info = JObject.Parse(File.ReadAllText(Ui.SaveFolder(name) + "/info.dat"));
                // Set to 7, one below the 8 that a save writes.
                info["MajorVersion"] = 7;
                File.WriteAllText(Ui.SaveFolder(name) + "/info.dat", info.ToString());

                World.Menu();
                Ui.PickSave(name);
                var load = World.Go("Canvas", "LoadGameButton").GetComponent<Button>();
                Assert.True(load.interactable);
                World.Click("LoadGameButton");
                // The click disables the button and does not start the load, because a prompt is
                // waiting.
                Assert.False(load.interactable);
                Assert.NotEqual(GameMode.LoadGame, GameManager.GameMode);
                World.Click("CancelButton");
                Assert.True(load.interactable);
                // Cancel enables the button again, and no OkButton is left under the canvas.
                Assert.DoesNotContain(GameObject.Find("Canvas").GetComponentsInChildren<Button>(), b => b.name == "OkButton");

                World.Click("LoadGameButton");
                // The second click, answered with OK, loads the older save under its name.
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
        public void DeleteSaveAsksThenRemovesFolderAndEntry()
        {
            var name = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                World.PrefabEditor();
                Ui.SaveAs(name);
                Ui.SaveAs(name + "b"); // listed first, as the newer
                World.Menu();
                World.Click("Load");
                // Each listed save has a DeleteButton found by the save's name.
                World.Click(name + "/DeleteButton");
                World.Click("CancelButton");
                // Cancelling the prompt leaves the folder in place.
                Assert.True(Directory.Exists(Ui.SaveFolder(name)));

                World.Click(name + "/DeleteButton");
                Assert.True(World.Go("Canvas", "DeleteConfirmDialog").activeSelf);
                // OK removes only that save's folder. The newer save stays, the prompt closes and
                // the list no longer shows the name.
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

        [Fact]
        public void ASaveNamedWithASlashIsListedLoadedAndDeleted()
        {
            var id = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            var name = id + "/farm"; // saved in a folder without the slash: listed, asked before overwriting, loaded, deleted
            try
            {
                World.PrefabEditor();
                Engine.GlobalInventory.AddToInventory(Engine.BlockManager.CreateBlock("Dirt1"), 23);
                var count = Engine.GlobalInventory.ItemCount("Dirt1");
                Ui.SaveAs(name);
                // Saving the slashed name a second time still finds the first save and asks before
                // overwriting.
                Ui.SaveAs(name);
                Assert.True(World.Go("Canvas", "OverwriteDialog").activeSelf);
                World.Click("NoButton");
                World.Click("CloseButton");
                World.Menu();
                Ui.PickSave(name);
                World.Click("LoadGameButton");
                World.Started(GameMode.LoadGame);
                Assert.Equal(count, Engine.GlobalInventory.ItemCount("Dirt1"));

                World.Menu();
                World.Click("Load");
                World.Click(name + "/DeleteButton");
                World.Click("OKButton");
                // The folder was written as id + farm, without the slash, and the delete removes
                // it.
                Assert.False(Directory.Exists(Ui.SaveFolder(id + "farm")));
                Assert.DoesNotContain(name, Ui.Texts(World.Go("Canvas", "ExistingSaves").transform));
            }
            finally
            {
                // Both forms of the name are deleted, whichever one the save left behind.
                Ui.DeleteSave(id);
                Ui.DeleteSave(id + "farm");
            }
        }
    }
}
