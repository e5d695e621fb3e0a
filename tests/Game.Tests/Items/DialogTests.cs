/*
 * UI tests that click through the global inventory dialog and a crafting bench's dialog as a
 * player would, checking headings, listed icons, quantities and whether world controls are on.
 * Shown reads which children of a list are visible; the tests use it to follow category, search
 * and stock changes. The crafting test places a bench over the network helper and clicks it with a
 * simulated mouse. It then fills, empties and closes the dialog's queue while checking that the
 * stock of Wood goes down and comes back.
 */
using System.Linq;
using Assets.Code.BlockData;
using Assets.Code.UI;
using Assets.Code.UI.Crafting2;
using Assets.Code.UI.InventoryInterface;
using Assets.Code.Utility;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Items
{
    /// <summary>The inventory and crafting dialogs, made as their prefabs are: icons with an Image, a Quantity and buttons.</summary>
    [Collection("Player")]
    public class DialogTests
    {
        /// <summary>
        /// Builds a GameObject shaped like the dialogs' item icons: a Button, a child "Image" with
        /// an Image, a "Quantity" text, and one child button for each name passed.
        /// </summary>
        static GameObject Icon(string name, params string[] buttons)
        {
            var icon = new GameObject(name);
            icon.AddComponent<Button>();
            Make.Child(icon, "Image").AddComponent<Image>();
            Make.Text(icon, "Quantity");
            foreach (var b in buttons) Make.Button(icon, b);
            return icon;
        }

        /// <summary>
        /// Lists only direct children, in sibling order, whose own activeSelf is true; a child
        /// under an inactive parent still counts.
        /// </summary>
        static string[] Shown(Transform parent)
        {
            return parent.Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.name).ToArray();
        }

        [Fact]
        public void TheInventoryIconOpensTheStockByCategoryAndSearch()
        {
            // The first six hex digits of a new Guid give a save name unlikely to clash, and the
            // finally block deletes it even when an assertion fails.
            var save = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                Ui.LoadedGame(save); // the editor hides the icon
                Engine.GlobalInventory.AddToInventory("Carrot", 3);
                // One frame lets the added carrots reach the inventory before the dialog opens.
                UnityPlayer.Frame();

                World.Click("Inventory");
                var dialog = World.Go("Canvas", "GlobalInventoryDialog").transform;
                Assert.True(dialog.gameObject.activeSelf);
                var heading = dialog.Find("Heading").GetComponent<Text>();
                var categories = dialog.Find("Categories");
                var items = dialog.Find("Items");
                Assert.Equal("Inventory [All]", heading.text);
                // Five category buttons, and one item row for every stockpile entry.
                Assert.Equal(5, categories.childCount);
                Assert.Equal(Engine.GlobalInventory.Inventory.Length, items.childCount);
                Assert.Equal("3", items.Find("Carrot").Find("Quantity").GetComponent<Text>().text);
                // An open dialog disables world controls; closing it turns them back on.
                Assert.False(Controls.Instance.ControlsEnabled);

                World.Text("InventorySearch", "axe");
                // Lowercase "axe" finds "Axe", so the search ignores case.
                Assert.Equal(new[] { "Axe" }, Shown(items));
                // The search is cleared so the category check below is not narrowed by old text.
                dialog.Find("InventorySearch").GetComponent<InputField>().text = "";

                // The third category button is Food. The heading changes at once, but the list
                // only after a frame.
                categories.GetChild(2).GetComponent<Button>().onClick.Invoke();
                Assert.Equal("Inventory [Food]", heading.text);
                UnityPlayer.Frame();
                Assert.Equal(new[] { "Carrot" }, Shown(items));

                // The list follows the stockpile.
                Engine.GlobalInventory.AddToInventory("Apple", 2);
                Engine.GlobalInventory.TakeItem("Carrot", 3);
                // Taken down to zero, Carrot leaves the list and Apple appears after two frames.
                UnityPlayer.Frames(2);
                Assert.Equal(new[] { "Apple" }, Shown(items));

                World.Click("CloseInventory");
                Assert.False(dialog.gameObject.activeSelf);
                Assert.True(Controls.Instance.ControlsEnabled);
            }
            finally
            {
                Ui.DeleteSave(save);
            }
        }

        [Fact]
        public void ClickOnACraftingBenchOpensItsDialogThatQueuesAndDequeuesItems()
        {
            Game.Tests.Building.Tool.Editor();
            Assets.Code.Game.GameManager.GameMode = Assets.Code.Game.GameMode.New; // the editor's world, played: a click opens dialogs
            Assets.Code.Forge.NetworkedInstanceHelper.Instance.RequestCreateObject(Game.Tests.Building.Play.Id("CraftingBench"), World.Ground(3, 4), 0);
            UnityPlayer.Frame();
            // Null entries are skipped, and Single demands exactly one live bench.
            var bench = Engine.ObjectTracker.TrackedObjects.Single(g => g != null && g.name.StartsWith("CraftingBench"));
            var manager = bench.GetComponent(Make.T("CraftingManager"));
            // The mouse points at the centre of the bench's block, is held for three frames and
            // released for three, making one click.
            Input.mousePosition = Camera.main.WorldToScreenPoint(bench.transform.position + new Vector3(0.5f, 0.5f, 0.5f));
            UnityPlayer.HoldKey(KeyCode.Mouse0, true);
            UnityPlayer.Frames(3);
            UnityPlayer.HoldKey(KeyCode.Mouse0, false);
            UnityPlayer.Frames(3);

            var controller = Object.FindObjectOfType<CraftingDialogController>();
            var dialog = controller.gameObject;
            Transform icons = Wiring.Get<Transform>(controller, "iconsParent"), recipe = Wiring.Get<Transform>(controller, "recipeParent"), queue = Wiring.Get<Transform>(controller, "queueParent");
            Button craftOne = Wiring.Get<Button>(controller, "craftSingleButton"), craftMany = Wiring.Get<Button>(controller, "craftManyButton");
            var search = Wiring.Get<InputField>(controller, "searchInput");
            // What the bench crafts, but the cot and table, which research unlocks.
            Assert.Equal(new[] { "Bed", "CookingPot", "Door", "GateLeft", "GateRight", "MetalworkingBench", "ResearchDesk", "SmeltingFurnace" }, Shown(icons).OrderBy(n => n).ToArray());
            // The name text shows the first visible icon, so the first item is selected when the
            // dialog opens.
            Assert.Equal(Shown(icons)[0], Wiring.Get<Text>(controller, "itemNameText").text);
            // The recipe row shows the stock over the amount needed: 100 Wood held, 2 per item.
            Assert.Equal("<color=white>100</color>/2", recipe.Find("Wood").Find("Quantity").GetComponent<Text>().text);
            Assert.True(craftOne.interactable && craftMany.interactable);

            craftOne.onClick.Invoke();
            craftMany.onClick.Invoke();
            UnityPlayer.Frame();
            // One single craft plus one "many" craft give 11 queued entries, so the many button
            // adds 10. They share one queue row with quantity 11.
            Assert.Equal(11, Wiring.Get<System.Collections.IList>(manager, "craftingQueue").Count);
            Assert.Equal("11", queue.GetChild(0).Find("Quantity").GetComponent<Text>().text);
            // Resources are taken when an item is queued: 100 − 11 × 2 = 78.
            Assert.Equal(78, Engine.GlobalInventory.ItemCount("Wood"));
            UnityPlayer.Frames(15);
            Assert.Equal("<color=white>78</color>/2", recipe.Find("Wood").Find("Quantity").GetComponent<Text>().text);

            queue.GetChild(0).Find("DequeueButton").GetComponent<Button>().onClick.Invoke();
            UnityPlayer.Frame();
            // Dequeue removes one entry (11 to 10). DequeueAll then clears the row and refunds
            // everything, returning Wood to 100.
            Assert.Equal("10", queue.GetChild(0).Find("Quantity").GetComponent<Text>().text);
            queue.GetChild(0).Find("DequeueAllButton").GetComponent<Button>().onClick.Invoke();
            UnityPlayer.Frame();
            Assert.Equal(0, queue.childCount);
            Assert.Equal(100, Engine.GlobalInventory.ItemCount("Wood"));

            search.text = "gate";
            // The search applies as soon as the text is set, with no frame in between.
            Assert.Equal(new[] { "GateLeft", "GateRight" }, Shown(icons));
            Wiring.Get<Button>(controller, "quitButton").onClick.Invoke();
            UnityPlayer.Frame();
            // Unity's == treats a destroyed object as null, which is why this is not Assert.Null.
            Assert.True(dialog == null);
            Assert.True(Controls.Instance.ControlsEnabled);
            Assert.Empty(World.Errors);
        }
    }
}
