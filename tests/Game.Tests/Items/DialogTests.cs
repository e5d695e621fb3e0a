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
        static GameObject Icon(string name, params string[] buttons)
        {
            var icon = new GameObject(name);
            icon.AddComponent<Button>();
            Make.Child(icon, "Image").AddComponent<Image>();
            Make.Text(icon, "Quantity");
            foreach (var b in buttons) Make.Button(icon, b);
            return icon;
        }

        static string[] Shown(Transform parent)
        {
            return parent.Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.name).ToArray();
        }

        [Fact]
        public void M2_TheInventoryIconOpensTheStockByCategoryAndSearch()
        {
            var save = "M2 " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                Ui.LoadedGame(save); // the editor hides the icon
                Engine.GlobalInventory.AddToInventory("Carrot", 3);
                UnityPlayer.Frame();

                World.Click("Inventory");
                var dialog = World.Go("Canvas", "GlobalInventoryDialog").transform;
                Assert.True(dialog.gameObject.activeSelf);
                var heading = dialog.Find("Heading").GetComponent<Text>();
                var categories = dialog.Find("Categories");
                var items = dialog.Find("Items");
                Assert.Equal("Inventory [All]", heading.text);
                Assert.Equal(5, categories.childCount);
                Assert.Equal(Engine.GlobalInventory.Inventory.Length, items.childCount);
                Assert.Equal("3", items.Find("Carrot").Find("Quantity").GetComponent<Text>().text);
                Assert.False(Controls.Instance.ControlsEnabled);

                World.Text("InventorySearch", "axe");
                Assert.Equal(new[] { "Axe" }, Shown(items));
                dialog.Find("InventorySearch").GetComponent<InputField>().text = "";

                categories.GetChild(2).GetComponent<Button>().onClick.Invoke();
                Assert.Equal("Inventory [Food]", heading.text);
                UnityPlayer.Frame();
                Assert.Equal(new[] { "Carrot" }, Shown(items));

                // The list follows the stockpile.
                Engine.GlobalInventory.AddToInventory("Apple", 2);
                Engine.GlobalInventory.TakeItem("Carrot", 3);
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
        public void M4_TheCraftingDialogQueuesAndDequeuesItemsOfItsMachine()
        {
            World.Colony();
            var bench = Object.Instantiate(Engine.ObjectManager.GetPrefabFromName("CraftingBench"));
            bench.SetActive(true);
            var manager = bench.AddComponent(Make.T("CraftingManager"));
            foreach (var item in new[] { "FenceWhiteRight", "GateLeft" })
                Engine.ObjectManager.GetDetails(item).craftingMethod = "CraftingBench";

            new GameObject("CameraObjectRT-CraftingDialog").AddComponent<Camera>();
            new GameObject("ObjectHolder").transform.SetParent(GameObject.Find("CameraObjectRT-CraftingDialog").transform, false);
            var dialog = new GameObject("CraftingDialog");
            dialog.SetActive(false);
            var controller = dialog.AddComponent<CraftingDialogController>();
            var craftOne = Make.Button(dialog, "CraftSingle");
            var craftMany = Make.Button(dialog, "CraftMany");
            var quit = Make.Button(dialog, "Quit");
            var itemName = Make.Text(dialog, "ItemName");
            var search = Make.Input(dialog, "Search");
            var icons = Make.Child(dialog, "Icons").transform;
            var recipe = Make.Child(dialog, "Recipe").transform;
            var queue = Make.Child(dialog, "Queue").transform;
            var fields = new object[] {
                "machineIcon", Make.Child(dialog, "MachineIcon").AddComponent<Image>(), "headingText", Make.Text(dialog, "Heading"), "quitButton", quit,
                "categoryIconParent", Make.Child(dialog, "Categories").transform, "categoryIconPrefab", Icon("Category"), "searchInput", search,
                "iconsParent", icons, "iconPrefab", Icon("Craftable"), "itemNameText", itemName, "itemDescriptionText", Make.Text(dialog, "Description"),
                "recipeParent", recipe, "recipeIconPrefab", Icon("Ingredient"), "craftSingleButton", craftOne, "craftManyButton", craftMany,
                "detailsPanel", Make.Child(dialog, "Details"), "resourcesWarningText", Make.Child(dialog, "Warning"), "queueParent", queue,
                "queueIconPrefab", Icon("Queued", "DequeueButton", "DequeueAllButton"), "okButton", Make.Button(dialog, "OK") };
            for (int i = 0; i < fields.Length; i += 2) Wiring.Set(controller, (string)fields[i], fields[i + 1]);
            controller.SetMachine(bench);
            dialog.transform.SetParent(Engine.Canvas.transform, false);
            dialog.SetActive(true);
            UnityPlayer.Frames(2);

            Assert.Equal(new[] { "FenceWhiteRight", "GateLeft" }, Shown(icons).OrderBy(n => n).ToArray());
            Assert.Equal("FenceWhiteRight", itemName.text);
            Assert.Equal("<color=white>100</color>/2", recipe.Find("Wood").Find("Quantity").GetComponent<Text>().text);
            Assert.True(craftOne.interactable && craftMany.interactable);

            craftOne.onClick.Invoke();
            craftMany.onClick.Invoke();
            UnityPlayer.Frame();
            Assert.Equal(11, Wiring.Get<System.Collections.IList>(manager, "craftingQueue").Count);
            Assert.Equal("11", queue.GetChild(0).Find("Quantity").GetComponent<Text>().text);
            Assert.Equal(78, Engine.GlobalInventory.ItemCount("Wood"));
            UnityPlayer.Frames(15);
            Assert.Equal("<color=white>78</color>/2", recipe.Find("Wood").Find("Quantity").GetComponent<Text>().text);

            queue.GetChild(0).Find("DequeueButton").GetComponent<Button>().onClick.Invoke();
            UnityPlayer.Frame();
            Assert.Equal("10", queue.GetChild(0).Find("Quantity").GetComponent<Text>().text);
            queue.GetChild(0).Find("DequeueAllButton").GetComponent<Button>().onClick.Invoke();
            UnityPlayer.Frame();
            Assert.Equal(0, queue.childCount);
            Assert.Equal(100, Engine.GlobalInventory.ItemCount("Wood"));

            search.text = "gate";
            Assert.Equal(new[] { "GateLeft" }, Shown(icons));
            quit.onClick.Invoke();
            UnityPlayer.Frame();
            Assert.True(dialog == null);
            Assert.True(Controls.Instance.ControlsEnabled);
            foreach (var item in new[] { "FenceWhiteRight", "GateLeft" })
                Engine.ObjectManager.GetDetails(item).craftingMethod = "";
        }
    }
}
