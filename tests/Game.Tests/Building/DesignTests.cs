/*
 * Drives the designs taskbar from end to end. Each test writes one design folder to disk, opens
 * the editor world, clicks the Blueprints button and then the design's icon, and aims and clicks
 * to place the design. It then checks the blocks, the placed object and the stock. Save lays down
 * four Brick1 wall blocks and one object. Open takes bricks from a stock that the tests read as
 * starting at 100, so the taskbar can show a shortfall, and Dispose deletes the folder after each
 * test so the fixed name never meets a design left behind.
 */
using System.IO;
using System.Linq;
using Assets.Code.BuildingEditor;
using Assets.Code.Entities;
using Assets.Code.Objects;
using Assets.Code.Persistence;
using Assets.Code.UI;
using Assets.Code.UI.DesignsTaskbar;
using Assets.Code.Utility;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.Building.Play;

namespace Game.Tests.Building
{
    /// <summary>The designs taskbar placing a saved design (two bricks wide, two high, a ladder in front) in the editor world.</summary>
    [Collection("Player")]
    public class DesignTests : System.IDisposable
    {
        /// <summary>
        /// Serves as the folder name, the icon's tooltip and the heading text at once. The tests
        /// find the icon by it, check the heading against it, and Dispose deletes by it.
        /// </summary>
        const string Name = "Test Wall";

        /// <summary>
        /// Deletes the whole design folder with everything in it after each test. When no folder
        /// was written, nothing happens.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(GameSettings.PrefabSaveRoot + "/" + Name)) Directory.Delete(GameSettings.PrefabSaveRoot + "/" + Name, true);
        }

        /// <summary>Saves the design as the prefab editor does: its blocks and objects from the editor's flat ground (y 0) up.</summary>
        static void Save(string obj)
        {
            var folder = GameSettings.PrefabSaveRoot + "/" + Name;
            // CreateDirectory does nothing when the folder already exists, so a second save writes
            // over the same two files.
            Directory.CreateDirectory(folder);
            // The four bricks fill a two-by-two wall at design heights 1 and 2, one above the
            // editor's ground. Each keeps the Wall tracked type, which the placing test reads back
            // from the block tracker after the design is placed.
            var blocks = new[] { C(0, 1, 0), C(1, 1, 0), C(0, 2, 0), C(1, 2, 0) }
                .Select(c => new BlockChange { location = c, id = Play.Id("Brick1"), trackedType = UpdateInfo.Wall });
            // The single object sits one step further in z than the wall's first column, at the
            // bricks' lower height and unturned. The obj argument picks what it is, so the fence
            // test can put a joined fence in place of the ladder.
            var objects = new[] { new PrefabObject { ID = Play.Id(obj), Position = C(0, 1, 1), Rotation = 0 } };
            var design = new JObject
            {
                ["Name"] = Name,
                ["Blocks"] = JArray.FromObject(blocks, JsonHelpers.jsonSerializer),
                ["Objects"] = JArray.FromObject(objects, JsonHelpers.jsonSerializer)
            };
            File.WriteAllText(folder + "/design.dat", design.ToString());
            File.WriteAllBytes(folder + "/thumbnail.png", new Texture2D(2, 2).EncodeToPNG());
        }

        /// <summary>The editor world with the design saved, the designs taskbar opened and the design's icon clicked.</summary>
        static DesignTaskbar Open(int bricks = 100, string obj = "Ladder")
        {
            // The editor world comes first: the stock change and the Blueprints button below both
            // act on it.
            Tool.Editor();
            // Takes 100 - bricks Brick1 from the stock. The default of 100 takes none; Open(3)
            // takes 97 and leaves 3 against the 4 the design needs.
            Engine.GlobalInventory.TakeItem("Brick1", 100 - bricks);
            Save(obj);
            // The button opens the taskbar. Two frames pass before the bar is searched for and its
            // icons are read.
            GameObject.Find("Blueprints").GetComponent<Button>().onClick.Invoke();
            UnityPlayer.Frames(2);
            var bar = Object.FindObjectOfType<DesignTaskbar>();
            // Single fails the test unless exactly one icon carries the design's tooltip, so a
            // missing or doubled listing shows up here.
            var icon = Wiring.Get<Transform>(bar, "inventoryParent").Cast<Transform>().Single(t => t.GetComponent<SmartTooltip>().ToolTipText == Name);
            // Clicking the icon selects the design. One frame passes before the bar is returned
            // for its details to be read.
            icon.GetComponent<Button>().onClick.Invoke();
            UnityPlayer.Frame();
            return bar;
        }

        /// <summary>
        /// Returns every tracked object that still exists and carries ObjectDetails, so a placed
        /// ladder and a placed fence count alike. The null test drops tracked entries whose objects
        /// were destroyed.
        /// </summary>
        static GameObject[] Ladders()
        {
            return Engine.ObjectTracker.TrackedObjects.Where(g => g != null && g.GetComponent<ObjectDetails>() != null).ToArray();
        }

        [Fact]
        public void DesignIsListedShowsWhatItNeedsAndIsPlacedWhereClicked()
        {
            var bar = Open();
            Assert.Equal(Name, Wiring.Get<Text>(bar, "_detailHeadingText").text);
            Assert.Equal("Ready to Place", Wiring.Get<Text>(bar, "_detailInfoText").text);
            var needs = Wiring.Get<Transform>(bar, "_recipeIconParent");
            // Each recipe line reads stock/needed: 100 bricks against the design's 4, and 100
            // ladders against its 1.
            Assert.StartsWith("100/4", needs.Find("Brick1").Find("Quantity").GetComponent<Text>().text);
            Assert.StartsWith("100/1", needs.Find("Ladder").Find("Quantity").GetComponent<Text>().text);
            // a ladder needs no machine (it is made from its recipe where it is built): there is none to queue it at
            var queue = needs.Find("Ladder").GetComponentInChildren<Button>();
            // The queue button is clickable, and clicking it leaves the stock as it is: the ladder
            // count checked after placing is 99, which is 100 less the one placed.
            Assert.True(queue.interactable);
            queue.onClick.Invoke();

            // Aiming at the top of the block under Floor puts the design's ground on Floor. Design
            // height 1 lands at Floor and height 2 at Floor + 1, while design x 0 and 1 land at 3
            // and 4.
            Tool.AimTop(C(3, Floor - 1, 4));
            Tool.Click();
            var placed = new[] { C(3, Floor, 4), C(4, Floor, 4), C(3, Floor + 1, 4), C(4, Floor + 1, 4) };
            Assert.All(placed, c => Assert.Equal(Play.Id("Brick1"), Tool.At(c)));
            Assert.All(placed, c => Assert.Equal(UpdateInfo.Wall, Engine.TerrainEntity.BlockTracker.GetPlayerChangedType(c)));
            // The object's offset of (0, 1, 1) lands one further in z than the first brick, at (3,
            // Floor, 5).
            Assert.Equal(C(3, Floor, 5), Ladders().Single().transform.position.ToCoordinate());
            // Placing pays from the stock: 100 - 4 bricks and 100 - 1 ladders.
            Assert.Equal(96, Tool.Count("Brick1"));
            Assert.Equal(99, Tool.Count("Ladder"));
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void AJoinedFenceInTheDesignTakesAPlaceableFenceFromTheStock()
        {
            // a fence saved joined (FenceWhiteFront, not placeable) is paid with its group's placeable FenceWhiteRight
            Open(obj: "FenceWhiteFront");
            Tool.AimTop(C(3, Floor - 1, 4));
            Tool.Click();
            // Exactly one object is placed, the fence, and the stock of the placeable fence drops
            // from 100 to 99.
            Assert.Single(Ladders());
            Assert.Equal(99, Tool.Count("FenceWhiteRight"));
        }

        [Fact]
        public void WithoutTheResourcesTheDesignCannotBePlacedUntilTheyCome()
        {
            var bar = Open(3);
            // With 3 bricks left against 4 needed, the info reads Need Resources and the stock
            // figure is coloured red.
            Assert.Contains("Need Resources", Wiring.Get<Text>(bar, "_detailInfoText").text);
            Assert.StartsWith("<color=red>3</color>/4", Wiring.Get<Transform>(bar, "_recipeIconParent").Find("Brick1").Find("Quantity").GetComponent<Text>().text);
            Tool.AimTop(C(3, Floor - 1, 4));
            Tool.Click();
            // The click places nothing, so the first cell of the wall stays empty.
            Assert.True(Engine.TerrainEntity[C(3, Floor, 4)].Empty);

            // One more brick makes 4 of 4. After two frames, with no further click on the icon,
            // the info reads Ready to Place again.
            Engine.GlobalInventory.AddToInventory("Brick1", 1);
            UnityPlayer.Frames(2);
            Assert.Equal("Ready to Place", Wiring.Get<Text>(bar, "_detailInfoText").text);
        }

        [Fact]
        public void ADesignSavedInTheEditorIsListedInTheDesignsTaskbar()
        {
            Tool.Editor();
            // Goes through the editor's own save path: one wall block is built, the name is typed
            // into DesignNameInput and SaveDesignButton is clicked. The dialog then has to be
            // closed.
            Play.Build(UpdateInfo.Wall, Play.Id("Brick1"), C(2, Floor, 2));
            World.Click("Save");
            World.Text("DesignNameInput", Name);
            World.Click("SaveDesignButton");
            World.Frames(2);
            Assert.False(World.Go("Canvas", "PrefabDialog").activeSelf);
            World.Click("Blueprints");
            var bar = Object.FindObjectOfType<DesignTaskbar>();
            Assert.Contains(Wiring.Get<Transform>(bar, "inventoryParent").Cast<Transform>(), t => t.GetComponent<SmartTooltip>().ToolTipText == Name);
        }

        [Fact]
        public void DesignIsRefusedWhereItMeetsABlockAndTurnsWithE()
        {
            var bar = Open();
            // A Brick2 at (4, Floor + 1, 4) is one of the four cells the unturned design fills.
            // The first click is therefore refused and places neither bricks nor the ladder.
            Play.Build(UpdateInfo.Wall, Play.Id("Brick2"), C(4, Floor + 1, 4));
            Tool.AimTop(C(3, Floor - 1, 4));
            Tool.Click();
            Assert.True(Engine.TerrainEntity[C(3, Floor, 4)].Empty);
            Assert.Empty(Ladders());

            // After the turn the wall runs along z from the aimed cell, filling (3, Floor, 4), (3,
            // Floor, 3) and the two cells above them. The ladder moves to (4, Floor, 4) with a yaw
            // of 90. None of these cells holds the Brick2, so this click is accepted.
            Tool.Press(KeyCode.E, 10);
            Tool.Click();
            var placed = new[] { C(3, Floor, 4), C(3, Floor, 3), C(3, Floor + 1, 4), C(3, Floor + 1, 3) };
            Assert.All(placed, c => Assert.Equal(Play.Id("Brick1"), Tool.At(c)));
            var ladder = Ladders().Single();
            Assert.Equal(C(4, Floor, 4), ladder.transform.position.ToCoordinate());
            // The yaw is compared to one decimal place.
            Assert.Equal(90f, ladder.FindRotationPoint().rotation.eulerAngles.y, 1);
        }
    }
}
