/*
 * Exercises quarry, animal and farm zones in a running Unity player and checks that they come back
 * after a save and load. Zone builds a zone straight from its prefab, and Drawn builds one through
 * the taskbar icon and a mouse drag. Surface picks a flat square range, and Miner thickens the
 * ground so that a quarry has deeper layers to dig. Each test raises Time.timeScale and waits with
 * World.Until for the kin's work to finish. It then checks the terrain, the stock and the work
 * allocator's commands.
 */
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Entities;
using Assets.Code.Utility;
using Assets.Code.Zones;
using Game.Tests.Work;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Zones
{
    /// <summary>
    /// xUnit runs classes that share the "Player" collection one after another, so these tests
    /// never touch the scene at the same time as the other player tests.
    /// </summary>
    [Collection("Player")]
    public class ZoneTests
    {
        /// <summary>A zone as SelectionManager.Create*Zone makes it: its prefab under "Zones", over the selected range.</summary>
        internal static GameObject Zone(string prefab, CoordinateRange range)
        {
            // The loaded prefab is instantiated as a new object, so each call adds another zone to
            // the scene.
            var zone = Object.Instantiate(Resources.Load<GameObject>(prefab));
            // Passing false keeps the prefab's local transform rather than its world position
            // under the "Zones" parent.
            zone.transform.SetParent(GameObject.Find("Zones").transform, false);
            // The manager type is found by appending "Manager" to the prefab name, so "QuarryZone"
            // resolves to QuarryZoneManager and "FarmZone" to FarmZoneManager; SetZoneRange is
            // then invoked on it by name.
            Host.Make.Call(zone.GetComponent(Host.Make.T(prefab + "Manager")), "SetZoneRange", range);
            return zone;
        }

        /// <summary>A zone as a player makes it: its taskbar icon, then the mouse dragged from one block's top to another's.</summary>
        static T Drawn<T>(string icon, Coordinate from, Coordinate to) where T : Component
        {
            Game.Tests.Building.Tool.View(from.ToVector3(), 0, 89, 14);
            GameObject.Find("MasterIconPanel").transform.Find(icon).GetComponent<Button>().onClick.Invoke();
            // One frame lets the pressed icon take effect before the cursor is aimed.
            UnityPlayer.Frame();
            Game.Tests.Building.Tool.AimTop(from);
            // The left button goes down on the start block and is held over three frames at each
            // end, so the drag is registered from start to end before release.
            UnityPlayer.HoldKey(KeyCode.Mouse0, true);
            UnityPlayer.Frames(3);
            Game.Tests.Building.Tool.AimTop(to);
            UnityPlayer.Frames(3);
            UnityPlayer.HoldKey(KeyCode.Mouse0, false);
            UnityPlayer.Frames(3);
            // FindObjectOfType returns one match, so this expects a single zone of type T to exist
            // after the drag.
            return Object.FindObjectOfType<T>();
        }

        /// <summary>The surface blocks of the w×w square whose corner is dx, dz from the Kin.</summary>
        static CoordinateRange Surface(KinInfo kin, int dx, int dz, int w)
        {
            var c = kin.transform.position.ToCoordinate();
            // Index i walks the square row by row: x offset is i % w and z offset is i / w, so for
            // w = 2 the cells are (0,0), (1,0), (0,1), (1,1).
            var tops = Enumerable.Range(0, w * w).Select(i =>
            {
                HelperMethods.FindTopTerrainBlock(c.X + dx + i % w, c.Z + dz + i / w, out Coordinate top);
                return top;
            }).ToArray();
            // The range is flattened to the highest top found, so on uneven ground some lower
            // cells lie below it.
            var y = tops.Max(t => t.Y);
            return new CoordinateRange(new Coordinate(c.X + dx, y, c.Z + dz), new Coordinate(c.X + dx + w - 1, y, c.Z + dz + w - 1));
        }

        [Fact]
        public void QuarryKinMineTheZoneDownThenItCloses()
        {
            World.Colony();
            var kin = Colony.Settle(1)[0];
            Colony.Allocate(kin, KinInfo.WorkType.LabouringMining, "Pick");
            var range = Surface(kin, 2, 0, 2);
            var quarry = Drawn<QuarryZoneManager>("QuarryZone", range.Start, range.End);
            // zoneRange is read from the private field, to check that the drag produced exactly
            // the square from Surface.
            Assert.Equal(range, Host.Wiring.Get<CoordinateRange>(quarry, "zoneRange"));
            // its dialog: the Kin who mine ticked, the depth typed, OK
            World.Text("MineLevelInput", "1");
            World.Click("OKButton");
            Host.ConsoleCommands.Click("ContinueButton"); // the hint of the first quarry
            UnityPlayer.Frames(2);
            // The frames let the dialog's choices reach the quarry before the assignment is
            // checked.
            Assert.True(quarry.IsAssigned(kin.gameObject));
            var work = Engine.WorkAllocator.Commands.Where(quarry.IsManaging).ToArray();
            Assert.NotEmpty(work);
            Assert.All(work, c => Assert.Contains(kin.gameObject, c.RestrictedWorkers));

            Time.timeScale = 5f;
            // A destroyed Unity object compares equal to null, so this waits for the quarry to
            // remove itself once it is mined out.
            Assert.True(World.Until(() => quarry == null, 3000));
            Assert.All(new CubicIterator(range), c => Assert.True(Engine.TerrainEntity[c].Empty));
            // The commands captured before mining must all leave the allocator, not only stop
            // being listed by the now-destroyed quarry.
            Assert.True(World.Until(() => !Engine.WorkAllocator.Commands.Any(work.Contains), 200));
        }

        /// <summary>The editor's floor with that many more layers of ground on it (for a quarry's deeper layers), and a Kin who mines.</summary>
        static KinInfo Miner(int layers)
        {
            World.Colony();
            var terrain = Engine.TerrainEntity;
            // Each extra layer copies the y = 0 floor over the 64×64 area from -32 to 31 on x and
            // z; for layers = 3 that fills y = 1, 2 and 3.
            for (int y = 1; y <= layers; y++)
                for (int x = -32; x < 32; x++)
                    for (int z = -32; z < 32; z++)
                        terrain[x, y, z] = terrain[x, 0, z];
            // One FinishedModifying call covers the whole changed box. The flood fill is then
            // forced, so paths over the new ground exist before the kin is settled.
            terrain.FinishedModifying(new Coordinate(-32, 0, -32), new Coordinate(31, layers, 31), UpdateInfo.Delta);
            Engine.PathFloodFillManager.ForceProcessAll();
            var kin = Colony.Settle(1)[0];
            Colony.Allocate(kin, KinInfo.WorkType.LabouringMining, "Pick");
            return kin;
        }

        [Fact]
        public void QuarryKinLeaveOtherMiningAndDeeperLayersTakeLadders()
        {
            var kin = Miner(1);
            var spot = kin.transform.position.ToCoordinate();
            HelperMethods.FindTopTerrainBlock(spot.X - 2, spot.Z, out Coordinate elsewhere);
            // A separate mine order two blocks away on -x gives the kin other mining work that the
            // quarry must take him off.
            var other = Colony.Designate(ActionType.Mine, elsewhere);
            var quarry = Zone("QuarryZone", Surface(kin, 3, 3, 1)).GetComponent<QuarryZoneManager>();
            quarry.AssignKin(kin.gameObject);
            UnityPlayer.Frames(60);
            // After 60 frames the outside order still has no worker, which shows that quarry
            // assignment overrides ordinary mining work.
            Assert.Empty(other.AssignedWorkers);

            var ladders = World.Stock("Ladder");
            // Going from depth 1 to 2 needs a way down, and the test expects exactly one ladder to
            // be taken from stock for it.
            quarry.SetMiningDepth(2);
            Time.timeScale = 5f;
            Assert.True(World.Until(() => quarry.LaddersConsumed == 1, 3000));
            Assert.Equal(ladders - 1, World.Stock("Ladder"));

            quarry.UnAssignKin(kin.gameObject);
            // Unassigning the kin lifts the worker restriction on every command the quarry still
            // manages.
            Assert.All(Engine.WorkAllocator.Commands.Where(quarry.IsManaging), c => Assert.Empty(c.RestrictedWorkers));
            quarry.StopZone();
            Assert.True(World.Until(() => quarry == null, 200));
            // The check uses the destroyed quarry's IsManaging predicate to confirm that no
            // command of its own is left.
            Assert.DoesNotContain(Engine.WorkAllocator.Commands, quarry.IsManaging);
        }
    
        [Fact]
        public void AOneCellQuarryIsMinedToItsDepth()
        {
            // Three extra layers give a 1×1 quarry of depth 3 solid ground to dig through.
            var kin = Miner(3);
            var top = Surface(kin, 3, 3, 1);
            var quarry = Zone("QuarryZone", top).GetComponent<QuarryZoneManager>();
            quarry.AssignKin(kin.gameObject);
            quarry.SetMiningDepth(3);
            Time.timeScale = 5f;
            Assert.True(World.Until(() => quarry == null, 3000));
            // The range runs from two blocks below the top to the top itself, so depth 3 means
            // three cells; a top at y = 3 gives y = 1 to 3.
            Assert.All(new CubicIterator(top.Start + Coordinate.Down * 2, top.End), c => Assert.True(Engine.TerrainEntity[c].Empty));
        }

        [Fact]
        public void KinOfTheAnimalZoneMilksItsCows()
        {
            World.Colony();
            var kin = Colony.Settle(1)[0];
            Colony.Allocate(kin, KinInfo.WorkType.FarmingMilking, "Bucket");
            var spot = kin.transform.position.ToCoordinate();
            var cow = Game.Tests.Animals.Herd.Spawn("Cow", World.Ground(spot.X + 3, spot.Z));
            // Random movement is disabled so the cow stays inside the 3×3 zone drawn around the
            // block under it.
            cow.GetComponent<Assets.Code.Behaviour.RandomMovement>().enabled = false;
            var floor = cow.transform.position.ToCoordinate() + Coordinate.Down;
            var range = new CoordinateRange(floor - new Coordinate(1, 0, 1), floor + new Coordinate(1, 0, 1));
            // The cow's Milk component is fetched by name, so its HasMilk flag can be read after
            // milking.
            var milk = Host.Make.Get(cow, "Milk");
            var zone = Drawn<AnimalZoneManager>("AnimalZone", range.Start, range.End);
            Assert.Equal(range, zone.ZoneRange);
            // its dialog: the Kin (the first who tends animals), milking ticked, OK
            World.Click("Milking");
            World.Click("OKButton");
            Host.ConsoleCommands.Click("ContinueButton"); // the hint of the first animal zone
            Assert.Equal(kin.gameObject, zone.Assignee);
            Assert.True(zone.Milking);
            var before = World.Stock("Milk");
            Time.timeScale = 5f;

            Assert.True(World.Until(() => World.Stock("Milk") > before, 1500));
            // Stock rising alone could come from elsewhere, so the cow's own flag confirms that
            // this cow was milked.
            Assert.False(Colony.Prop<bool>(milk, "HasMilk"));
            zone.DestroyZone();
            UnityPlayer.Frame();
            // The static ZoneManagers list is checked one frame after DestroyZone, once the
            // removal has taken effect.
            Assert.DoesNotContain(zone, AnimalZoneManager.ZoneManagers);
        }
    
        [Fact]
        public void FarmerTillsPlantsAndHarvestsTheFarm()
        {
            World.Colony();
            var kin = Colony.Settle(1)[0];
            Colony.Allocate(kin, KinInfo.WorkType.FarmingCrops, "Hoe");
            HelperMethods.FindTopTerrainBlock(-8, 2, out Coordinate soil);
            // The iterator spans x 0 to 2 and z 0 to 1, which gives six cells. Each is replaced
            // with Dirt1, and six seeds are added to match.
            var cells = new CubicIterator(soil, soil + new Coordinate(2, 0, 1)).ToArray(); // 3 x 2 of dirt (the floor there is partly snow)
            foreach (var c in cells) Engine.TerrainEntity[c] = Engine.BlockManager.CreateBlock("Dirt1");
            Engine.TerrainEntity.FinishedModifying(cells.First(), cells.Last(), Assets.Code.Entities.UpdateInfo.Delta);
            Engine.GlobalInventory.AddToInventory("Lettuce Seed", cells.Length);
            var seeds = World.Stock("Lettuce Seed");
            var lettuce = World.Stock("Lettuce");
            // the farm icon, a click on the block, and its dialog: the lettuce's seed icon, the farmer, OK
            var farm = Drawn<FarmZoneManager>("FarmingZone", soil, cells.Last());
            var dialog = Object.FindObjectOfType<Assets.Code.UI.ZoneManagement.FarmingManager>();
            Assert.Equal(new CoordinateRange(soil, cells.Last()), Host.Wiring.Get<CoordinateRange>(farm, "zoneRange"));
            // The third seed button is pressed, and the crop name shown afterwards confirms that
            // it is lettuce.
            Host.Wiring.Get<Transform>(dialog, "seedsParent").GetChild(2).GetComponent<Button>().onClick.Invoke();
            Assert.Equal("Lettuce", Host.Wiring.Get<Text>(dialog, "cropNameText").text);
            // The farmer is expected at option index 1 of the dropdown.
            Assert.Equal(kin.FullName, Host.Wiring.Get<Dropdown>(dialog, "farmerDropdown").options[1].text);
            World.Click("OKButton");
            Host.ConsoleCommands.Click("ContinueButton"); // the hint of the first farm
            UnityPlayer.Frame();
            // The dialog closes after OK, and Unity's null comparison reports it as destroyed.
            Assert.True(dialog == null);
            Assert.Equal(kin.gameObject, farm.Farmer);
            Time.timeScale = 20f;

            // The farmer's work is checked in stages: tilling every cell, planting above each,
            // spending one seed per cell, and then a harvest.
            Assert.True(World.Until(() => cells.All(c => Engine.TerrainEntity[c].GetDefinition().Name == "Tilled Dirt"), 3000));
            Assert.True(World.Until(() => cells.All(c => Assets.Code.Plants.PlantMasterController.Instance.GetPlantAt(c + Coordinate.Up) != null), 3000));
            Assert.Equal(seeds - cells.Length, World.Stock("Lettuce Seed"));
            Assert.True(World.Until(() => World.Stock("Lettuce") > lettuce, 3000));
            // A plant appearing again at the first cell after the harvest shows that the farm
            // replants.
            Assert.True(World.Until(() => Assets.Code.Plants.PlantMasterController.Instance.GetPlantAt(soil + Coordinate.Up) != null, 1500));
        }
    

        [Fact]
        public void ZonesComeBackFromASaveAndTheQuarryGoesOn()
        {
            // The first six hex digits of a GUID make the save name unlikely to clash between
            // runs.
            var name = "Zones " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                World.Colony();
                var kin = Colony.Settle(1)[0];
                Colony.Allocate(kin, KinInfo.WorkType.LabouringMining, "Pick");
                HelperMethods.FindTopTerrainBlock(-8, 2, out Coordinate soil);
                var farm = Zone("FarmZone", new CoordinateRange(soil, soil)).GetComponent<FarmZoneManager>();
                farm.SetSeed(Engine.BlockManager.CreateBlock("Lettuce Seed"));
                farm.AssignFarmer(kin.gameObject);
                var range = Surface(kin, 2, 0, 2);
                var quarry = Zone("QuarryZone", range).GetComponent<QuarryZoneManager>();
                quarry.AssignKin(kin.gameObject);
                quarry.SetMiningDepth(3);
                var paddock = Zone("AnimalZone", Surface(kin, -3, 3, 2)).GetComponent<AnimalZoneManager>();
                paddock.ZoneName = "Paddock";
                paddock.AssignKin(kin.gameObject);
                paddock.ToggleShepherding(true);
                // Two frames let the zones' settings apply before saving.
                UnityPlayer.Frames(2);
                Ui.SaveAs(name);

                World.Menu();
                Ui.PickSave(name);
                World.Click("LoadGameButton");
                World.Started(Assets.Code.Game.GameMode.LoadGame);
                // Loading replaces the scene, so each zone is looked up again instead of using the
                // old references.
                farm = Object.FindObjectOfType<FarmZoneManager>();
                Assert.Equal("Lettuce Seed", farm.seed.GetDefinition().Name);
                quarry = Object.FindObjectOfType<QuarryZoneManager>();
                Assert.Equal(3, quarry.MiningDepth);
                Assert.Equal(range, Host.Wiring.Get<CoordinateRange>(quarry, "zoneRange"));
                paddock = AnimalZoneManager.ZoneManagers.Single();
                Assert.Equal("Paddock", paddock.ZoneName);
                Assert.True(paddock.Shepherding);
                // the quarry's work is listed again, once
                Assert.True(World.Until(() => Engine.WorkAllocator.Commands.Any(quarry.IsManaging), 200));
                // Every Mine command in the allocator must be one the reloaded quarry manages, so
                // a mine command left unattached after loading would fail this.
                Assert.Equal(Engine.WorkAllocator.Commands.Count(quarry.IsManaging), Engine.WorkAllocator.Commands.Count(c => c.Action != null && c.Action.ActionType == ActionType.Mine));
                Assert.Empty(World.Errors);
            }
            finally
            {
                // The save is deleted in finally, so it is removed even when an assertion fails.
                Ui.DeleteSave(name);
            }
        }
    }
}
