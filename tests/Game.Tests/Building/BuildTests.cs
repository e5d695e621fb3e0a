/*
 * Tests of the building taskbar in the editor world. They drive it as a player would, through
 * Tool's helpers: open the taskbar, pick a block, aim, click, press keys. Results are checked
 * through the block at a cell, the BlockTracker's recorded change type, the remaining stock and
 * the taskbar's icons. The second test switches the same world to GameMode.New, so each placed
 * block is taken from the global inventory and the builder stops when the stock runs out.
 */
using System.Linq;
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.UI.BuildingTaskbar;
using Assets.Code.Utility;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using GameControls = Assets.Code.UI.Controls;

namespace Game.Tests.Building
{
    [Collection("Player")]
    public class BuildTests
    {
        [Fact]
        public void BuildTaskbarPlacesABlockFromTheInventoryUntilEscape()
        {
            Tool.Editor();
            var bar = Tool.OpenBuilding();
            // While the taskbar is open, the game controls are off and the main TaskBar is hidden.
            // GameObject.Find returns null for an inactive object.
            Assert.False(GameControls.Instance.enabled);
            Assert.Null(GameObject.Find("TaskBar"));

            Tool.Pick(bar, "Brick1", "blockShape");
            var at = World.Ground(3, 3);
            // Aiming at the top of the block below at puts the new block in at.
            Tool.AimTop(at + Coordinate.Down);
            Tool.Click();
            Assert.Equal(Play.Id("Brick1"), Tool.At(at));
            Assert.Equal(UpdateInfo.Wall, Engine.TerrainEntity.BlockTracker.GetPlayerChangedType(at));

            // The builder goes on with the same block until Escape.
            Tool.AimTop(at);
            Tool.Click();
            Assert.Equal(Play.Id("Brick1"), Tool.At(at + Coordinate.Up));
            Tool.Press(KeyCode.Escape);
            // Escape is expected to end the Builder altogether, not just deselect the block.
            Assert.Null(Object.FindObjectOfType<Builder>());

            Tool.Tap(bar, "quitButton");
            Assert.False(bar.gameObject.activeSelf);
            Assert.True(GameObject.Find("TaskBar").activeSelf);
            Assert.True(GameControls.Instance.enabled);
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void InAPlayedWorldBlocksComeFromTheInventoryAndTheBuilderStopsWhenTheyRunOut()
        {
            Tool.Editor();
            GameManager.GameMode = GameMode.New; // the same world played: the taskbar counts what it uses
            var bar = Tool.OpenBuilding();
            // Taking the stock minus three leaves exactly three bricks to build with.
            Engine.GlobalInventory.TakeItem("Brick1", Tool.Count("Brick1") - 3);
            UnityPlayer.Frames(2);
            var icons = Wiring.Get<Transform>(bar, "inventoryParent");
            Assert.Equal("3", icons.Find("Brick1").Find("Quantity").GetComponent<Text>().text);

            Tool.Tap(bar, "floors");
            Tool.Pick(bar, "Brick1");
            // In floors mode the first click sets one corner at cell (2,1,3) and the second click
            // sets the other.
            Tool.AimTop(new Coordinate(2, 0, 3));
            Tool.Click();
            Tool.AimCell(new Coordinate(4, 1, 4));
            Tool.Click();
            // The area from (2,1,3) to (4,1,4) is 3 by 2, six blocks for three bricks, so the
            // ghost turns red and nothing is placed.
            Assert.Equal(Color.red, Tool.Ghost());
            Assert.True(Engine.TerrainEntity[new Coordinate(2, 1, 3)].Empty);

            // The area from (2,1,3) to (4,1,3) is three blocks, exactly the stock, so it is built.
            Tool.AimCell(new Coordinate(4, 1, 3));
            Tool.Click();
            Assert.Equal(Play.Id("Brick1"), Tool.At(new Coordinate(4, 1, 3)));
            Assert.Equal(0, Tool.Count("Brick1"));
            Assert.Null(Object.FindObjectOfType<Builder>());
            // With the stock at zero, the brick's icon is removed from the taskbar.
            Assert.Null(icons.Find("Brick1"));
        }
    }
}
