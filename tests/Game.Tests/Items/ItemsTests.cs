/*
 * Tests of the colony's shared stockpile, the object manager's lists, renderer culling by
 * distance, crafting machines worked by Kin, the research tree and doors. Place puts a prefab into
 * the world the way the builder does, and Machine and Crafter build on it to set up a bench and a
 * worker. Private members such as EnqueueItem or queuedItems are reached by name through Folk.Call
 * and Wiring. The crafting tests rely on the editor's stock of 100 of each material: the Wood
 * counts they assert follow from it.
 */
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Commands;
using Assets.Code.Objects;
using Assets.Code.Utility;
using Game.Tests.Kin;
using Host;
using UnityEngine;
using Xunit;

namespace Game.Tests.Items
{
    [Collection("Player")]
    public class ItemsTests
    {
        /// <summary>
        /// Read fresh each time, so it always gives the stockpile of the colony the current test
        /// set up.
        /// </summary>
        static Burden Store { get { return Engine.GlobalInventory; } }

        static bool Has(ResourceRequirement[] recipe)
        {
            // The cast to object sends the array as one argument instead of spreading its items as
            // separate arguments.
            return (bool)Folk.Call(Store, "HasResources", (object)recipe);
        }

        [Fact]
        public void TheStockpileAddsTakesAndCountsItems()
        {
            World.Colony();
            // The prefab editor fills the stockpile with a hundred of every material (ChatController.DoCheatItems).
            Assert.Equal(100, Store.ItemCount("Wood"));
            var notified = 0;
            Store.PropertyNotification.OnPropertyChanged += p => notified++;

            Store.AddToInventory("Wood", 5);
            Assert.Equal(105, Store.ItemCount("Wood"));
            // Adding does not notify at once; the single notification comes on the next frame.
            Assert.Equal(0, notified);
            UnityPlayer.Frame();
            Assert.Equal(1, notified);

            Store.TakeItem("Wood", 105);
            Assert.Equal(0, Store.ItemCount("Wood"));
            // Taking all 105 removes the Wood entry entirely, and taking more from nothing leaves
            // 0.
            Assert.DoesNotContain(Store.Inventory, i => i.Key.GetDefinition().Name == "Wood");
            Store.TakeItem("Wood", 5);
            Assert.Equal(0, Store.ItemCount("Wood"));

            // A by-name requirement is met at exactly the stock (100) and fails one above it
            // (101).
            Assert.True(Has(new[] { new ResourceRequirement("Stone", false, 100) }));
            Assert.False(Has(new[] { new ResourceRequirement("Stone", false, 101) }));
            Assert.Contains(Store.PeekItems("Tool"), i => i.Block.GetDefinition().Name == "Axe" && i.Quantity == 100);
        }

        [Fact]
        public void CategoryRequirementsCountEveryStackOfTheCategory()
        {
            World.Colony();
            var materials = Store.PeekItems("Material").Sum(i => i.Quantity);
            // A category requirement is met at exactly the sum over every Material stack, and
            // fails at that sum plus one.
            Assert.True(Has(new[] { new ResourceRequirement("Material", true, materials) }));
            Assert.False(Has(new[] { new ResourceRequirement("Material", true, materials + 1) }));

            // Taking by category takes from one stack at a time, never more than asked.
            Store.TakeItems(new[] { new ResourceRequirement("Material", true, 30) });
            Assert.Equal(materials - 30, Store.PeekItems("Material").Sum(i => i.Quantity));
            Store.TakeItems(new[] { new ResourceRequirement("Stone", false, 30) });
            // Taking 30 by name leaves 100 − 30 = 70 Stone.
            Assert.Equal(70, Store.ItemCount("Stone"));
            // The colony holds no food, so no Food item answers a category requirement of 1.
            Assert.False((bool)Folk.Call(Store, "HasAnyResource", new ResourceRequirement("Food", true, 1)));
        }

        /// <summary>A placed object of the object database, as the builder places it.</summary>
        static GameObject Place(string name, Coordinate at)
        {
            var go = Object.Instantiate(Engine.ObjectManager.GetPrefabFromName(name));
            go.transform.position = at.ToVector3();
            go.SetActive(true);
            Engine.ObjectTracker.TrackObject(go);
            // One frame lets the tracker and manager register the new instance before it is
            // returned.
            UnityPlayer.Frame();
            return go;
        }

        [Fact]
        public void PlacedObjectsAreListedUntilTheyAreRemoved()
        {
            World.Colony();
            var changes = 0;
            // Counts additions and removals alike: one after the bench is placed, two after it is
            // destroyed.
            Engine.ObjectManager.OnInstancesModified += (go, added) => changes++;
            var bench = Place("CraftingBench", World.Ground(3, 3));

            Assert.Contains(bench, Engine.ObjectManager.GetInstancesByName("CraftingBench"));
            Assert.Contains(bench, Engine.ObjectManager.GetGroupInstances("Workplace"));
            Assert.Contains(bench, Engine.ObjectTracker.TrackedObjects);
            // The tracker maps an instance back to the very prefab object it came from.
            Assert.Same(Engine.ObjectManager.GetPrefabFromName("CraftingBench"), Engine.ObjectTracker.GetPrefab(bench));
            Assert.Equal("Wood", Engine.ObjectManager.GetRecipe("CraftingBench").Single().Name);
            Assert.Empty(Engine.ObjectManager.GetRecipe("Wood"));
            Assert.Equal(1, changes);

            Object.Destroy(bench);
            UnityPlayer.Frame();
            // ReferenceEquals checks identity, since a destroyed Unity object compares equal to
            // null with ==.
            Assert.DoesNotContain(Engine.ObjectManager.GetInstancesByName("CraftingBench"), g => ReferenceEquals(g, bench));
            Assert.Equal(2, changes);
        }

        [Fact]
        public void RenderersOfFarObjectsAreSwitchedOff()
        {
            World.Colony();
            var near = Place("CraftingBench", World.Ground(3, 3));
            // The pot sits 100 units beyond ObjectDistance along x.
            var far = Place("CookingPot", new Coordinate(Engine.GameManager.ObjectDistance + 100, 40, 0));
            Folk.Seconds(0.5f);

            Assert.True(near.GetComponentInChildren<MeshRenderer>(true).gameObject.activeSelf);
            // Culling deactivates the renderer's GameObject, which is why the search includes
            // inactive children.
            Assert.False(far.GetComponentInChildren<MeshRenderer>(true).gameObject.activeSelf);

            // Bringing the pot close again reactivates it within half a second.
            far.transform.position = World.Ground(-3, -3).ToVector3();
            Folk.Seconds(0.5f);
            Assert.True(far.GetComponentInChildren<MeshRenderer>(true).gameObject.activeSelf);
        }

        /// <summary>A crafting machine: a placed object with its CraftingManager, operated for a second an item.</summary>
        static Component Machine(string name, Coordinate at)
        {
            var go = Place(name, at);
            var manager = go.GetComponent(Make.T("CraftingManager"));
            // One second of operation for each item keeps the crafting tests short.
            Wiring.Set(manager, "OperationSeconds", 1f);
            return manager;
        }

        static KinInfo Crafter()
        {
            var kin = Folk.Spawn(1)[0];
            // Five meals prevent starvation, which would allow only cooking to be worked.
            Store.AddToInventory("Roast Chicken", 5); // enough meals: no starvation, when only cooking is worked
            kin.Skills.AddSkill(Assets.Code.Commands.Skills.SkillName.Crafting, 3);
            kin.SetWorkable(KinInfo.WorkType.LabouringCrafting, true);
            return kin;
        }

        static string[] Queue(Component machine)
        {
            // A null queue counts as empty.
            return ((System.Collections.Generic.IEnumerable<string>)Wiring.Get<object>(machine, "queuedItems") ?? new string[0]).ToArray();
        }

        [Fact]
        public void AQueuedItemIsMadeFromItsRecipeByAKin()
        {
            World.Colony();
            Crafter();
            var bench = Machine("CraftingBench", World.Ground(3, 3));
            var had = Store.ItemCount("FenceWhiteRight");

            Folk.Call(bench, "EnqueueItem", "FenceWhiteRight");
            // Enqueueing takes the recipe at once: 100 − 2 = 98 Wood.
            Assert.Equal(98, Store.ItemCount("Wood"));
            Assert.Equal(new[] { "FenceWhiteRight" }, Queue(bench));

            Assert.True(World.Until(() => Store.ItemCount("FenceWhiteRight") == had + 1, 3000));
            // Two more seconds let the queue empty and the completion message arrive.
            Folk.Seconds(2);
            Assert.Empty(Queue(bench));
            Assert.True(Folk.Said("CraftingBench work is now completed"));
        }

        [Fact]
        public void AnItemReorderedWhileOperatedIsMadeOnce()
        {
            World.Colony();
            var kin = Crafter();
            var bench = Machine("CraftingBench", World.Ground(3, 3));
            int fences = Store.ItemCount("FenceWhiteRight"), gates = Store.ItemCount("GateLeft");
            Folk.Call(bench, "EnqueueItem", "FenceWhiteRight");
            Folk.Call(bench, "EnqueueItem", "GateLeft");
            // Waits until the Kin has an Operate action, so the reorder happens mid-operation.
            Assert.True(World.Until(() => kin.CommandQueue.HasActionType(Assets.Code.Commands.Actions.ActionType.Operate), 3000));
            Folk.Call(bench, "ReorderItem", 0, 1); // put behind the gate while the Kin operates the bench for it: made once
            Assert.True(World.Until(() => Queue(bench).Length == 0 && !Engine.WorkAllocator.Commands.Any(), 6000));
            // Each item is made exactly once despite the reorder.
            Assert.Equal(new[] { fences + 1, gates + 1 }, new[] { Store.ItemCount("FenceWhiteRight"), Store.ItemCount("GateLeft") });
        }

        [Fact]
        public void DequeuedItemsGiveBackTheirResources()
        {
            World.Colony();
            // No Kin is spawned, so nothing is made and the queue stays as built.
            var bench = Machine("CraftingBench", World.Ground(3, 3));
            Folk.Call(bench, "EnqueueItem", "FenceWhiteRight");
            Folk.Call(bench, "EnqueueItem", "GateLeft");
            Folk.Call(bench, "EnqueueItem", "GateRight");
            // Three queued items at 2 Wood each: 100 − 6 = 94.
            Assert.Equal(94, Store.ItemCount("Wood"));

            // Moves the item at index 2 to the front.
            Folk.Call(bench, "ReorderItem", 2, 0);
            Assert.Equal(new[] { "GateRight", "FenceWhiteRight", "GateLeft" }, Queue(bench));
            Folk.Call(bench, "DequeueItem", "GateLeft");
            Folk.Call(bench, "DequeueItem", 0);
            // GateLeft is removed by name and the front GateRight by index 0; index 5 is out of
            // range and removes nothing. The two refunds bring Wood to 94 + 4 = 98.
            Folk.Call(bench, "DequeueItem", 5);
            Assert.Equal(new[] { "FenceWhiteRight" }, Queue(bench));
            Assert.Equal(98, Store.ItemCount("Wood"));

            Store.TakeItem("Wood", 98);
            // With Wood at zero the request is refused and the queue is unchanged.
            Folk.Call(bench, "EnqueueItem", "GateLeft"); // without its resources an item is not queued
            Assert.Equal(new[] { "FenceWhiteRight" }, Queue(bench));
        }

        [Fact]
        public void AnUnpoweredMachineStopsCrafting()
        {
            World.Colony();
            Crafter();
            var bench = Machine("CraftingBench", World.Ground(3, 3));
            var consumer = bench.gameObject.AddComponent<Assets.Code.Energy.EnergyConsumer>();
            // The consumer needs 10 per second and has an empty list of energy sources, so the
            // bench has no power.
            consumer.ActiveByEnergyObjects = new System.Collections.Generic.List<GameObject>();
            Wiring.Set(consumer, "inputEPS", 10f);
            Wiring.Set(bench, "energyConsumer", consumer);
            var had = Store.ItemCount("FenceWhiteRight");
            Folk.Call(bench, "EnqueueItem", "FenceWhiteRight");

            Folk.Seconds(20);
            // Twenty seconds at one second per item would have made the fence; nothing is made and
            // it stays queued.
            Assert.Equal(had, Store.ItemCount("FenceWhiteRight"));
            Assert.Equal(new[] { "FenceWhiteRight" }, Queue(bench));
        }

        [Fact]
        public void ACookingPotCooksAMealAndAFurnaceSmeltsSteelFromTheStock()
        {
            World.Colony();
            Crafter().SetWorkable(KinInfo.WorkType.Cooking, true);
            Store.AddToInventory("Chicken Meat", 1);
            int meals = Store.ItemCount("Roast Chicken"), steel = Store.ItemCount("Steel");
            var listed = new System.Collections.Generic.List<string>();
            foreach (var machine in new[] { Machine("CookingPot", World.Ground(3, 3)), Machine("SmeltingFurnace", World.Ground(-3, 3)) })
            {
                // The crafting dialog a click on the machine opens (Selection2D): its first item, crafted once.
                var dialog = Object.Instantiate(ObjectAssets.CraftingDialog).GetComponent<Assets.Code.UI.Crafting2.CraftingDialogController>();
                dialog.SetMachine(machine.gameObject);
                dialog.transform.SetParent(Engine.Canvas.transform, false);
                // Two frames let the dialog fill its icon list for the machine it was given.
                UnityPlayer.Frames(2);
                listed.AddRange(Wiring.Get<Transform>(dialog, "iconsParent").Cast<Transform>().Select(t => t.name));
                Wiring.Get<UnityEngine.UI.Button>(dialog, "craftSingleButton").onClick.Invoke();
                Wiring.Get<UnityEngine.UI.Button>(dialog, "quitButton").onClick.Invoke();
            }
            // The pot lists four meals and the furnace lists Steel, in dialog order.
            Assert.Equal(new[] { "Roast Chicken", "Pancake", "ChickenPotPie", "ShepherdsPie", "Steel" }, listed);
            // Crafting once takes its recipe at once: the one Chicken Meat is used, and 1 Iron and
            // 1 Coal are taken from 100 each.
            Assert.Equal(new[] { 0, 99, 99 }, new[] { "Chicken Meat", "Iron", "Coal" }.Select(Store.ItemCount));

            Assert.True(World.Until(() => Store.ItemCount("Roast Chicken") > meals && Store.ItemCount("Steel") > steel, 3000));
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void ResearchUnlocksTheNextObjectsOfTheActiveCategory()
        {
            World.Colony();
            var tree = ResearchTree.Instance;
            var turbine = Engine.ObjectManager.GetDetails("WindTurbine");
            var coop = Engine.ObjectManager.GetDetails("PoultryCoop2");
            // Both objects are moved into Water with 60 units each; the turbine has the lower
            // priority value and is researched first.
            turbine.ResearchCategory = coop.ResearchCategory = ResearchCategory.Water;
            turbine.ResearchTimeToUnlock = coop.ResearchTimeToUnlock = 60;
            turbine.ResearchPriority = 0;
            coop.ResearchPriority = 1;
            Assert.False(tree.IsResearched("WindTurbine"));
            Assert.True(tree.IsResearched("CraftingBench"));

            // With no active category, research points unlock nothing.
            tree.DoResearch(100);
            Assert.False(tree.IsResearched("WindTurbine"));
            tree.SetActiveCategory("Water");
            tree.DoResearch(59);
            Assert.False(tree.IsResearched("WindTurbine"));
            // 59 then 1 reach exactly 60 and unlock the turbine, and only the turbine.
            tree.DoResearch(1);
            Assert.True(tree.IsResearched("WindTurbine"));
            Assert.False(tree.IsResearched("PoultryCoop2"));
            Assert.True(Folk.Said("Research completed. WindTurbine can now be crafted!"));

            tree.DoResearch(60);
            Assert.True(tree.IsResearched("PoultryCoop2"));
            // The last object of Water completes the category, which clears the active category.
            Assert.Equal(ResearchCategory.None, tree.ActiveCategory);
            Assert.True(Folk.Said("Research for Water is now complete!"));
            // Set to None so later tests do not find these objects in Water.
            turbine.ResearchCategory = coop.ResearchCategory = ResearchCategory.None;
        }

        [Fact]
        public void AKinAtAResearchDeskResearchesTheActiveCategoryAndUnlocksItsObjects()
        {
            World.Colony();
            var kin = Folk.Spawn(1)[0];
            Store.AddToInventory("Roast Chicken", 5);
            kin.SetWorkable(KinInfo.WorkType.Research, true);
            Place("ResearchDesk", World.Ground(3, 3));
            Assert.False(ResearchTree.Instance.IsResearched("Cot"));
            ResearchTree.Instance.SetActiveCategory("Furniture");

            // Speeds the run up; the scale is put back to 1 before asserting since it is global.
            Time.timeScale = 10;
            Assert.True(World.Until(() => ResearchTree.Instance.IsResearched("Cot"), 6000));
            Time.timeScale = 1;
            // The desk unlocked Cot but not yet Table.
            Assert.False(ResearchTree.Instance.IsResearched("Table"));
            Assert.True(Folk.Said("Research completed. Cot can now be crafted!"));
            // The first-use flag is kept in PlayerPrefs, which persist beyond this scene.
            Assert.Equal(1, PlayerPrefs.GetInt("ResearchFirstTime"));
            var popup = Engine.Canvas.transform.Find("UserInterface").Find("ResearchFirstUseDialog(Clone)");
            Assert.NotEmpty(popup.GetComponentInChildren<UnityEngine.UI.Text>().text);
            Assert.Equal("UIDestroyOnClose", popup.tag); // closed with the other popups by a click in the world
            World.Click("ResearchFirstUseOK");
            Assert.False(popup.gameObject.activeSelf);
        }

        [Fact]
        public void ADoorOpensForKinAndHoldsThemUntilOpen()
        {
            World.Colony();
            var kin = Folk.Spawn(1)[0];
            // Three seconds let the new Kin settle before the door is placed.
            Folk.Seconds(3);
            var at = World.Ground(8, 8);
            var door = Place("Door", at);
            var actions = door.GetComponentInChildren<ActionsTaken>();
            Assert.Equal("Close", actions.CurrentAction);

            // One unit from the door, the Kin makes it open within 0.1 s and its steering is held
            // off.
            kin.transform.position = at.ToVector3() + Vector3.right;
            Folk.Seconds(0.1f);
            Assert.Equal("Open", actions.CurrentAction);
            Assert.False(kin.GetComponent<Assets.Code.Pathfinding.CharacterSteering>().enabled);
            Folk.Seconds(1.1f);
            // About a second later the door is open and steering is back on.
            Assert.True(kin.GetComponent<Assets.Code.Pathfinding.CharacterSteering>().enabled);

            // Five units away the door closes again.
            kin.transform.position = at.ToVector3() + 5 * Vector3.right;
            Folk.Seconds(0.1f);
            Assert.Equal("Close", actions.CurrentAction);
        }
    }
}
