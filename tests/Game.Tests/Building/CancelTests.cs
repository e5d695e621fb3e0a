/*
 * Tests of the Cancel designation laid over Mine designations in the editor world. The designation
 * icons are hidden in the editor, so their buttons are pressed by invoking onClick directly.
 * Blocks are then aimed at and clicked, or dragged across, with Tool and DragTests. World.Until
 * waits for the effect and names what it waited for. The first test cancels a whole one-block
 * designation and expects its work commands to finish. The second cancels one block of three and
 * expects the designation to live on with the other two.
 */
using System.Linq;
using Assets.Code.Commands.Actions;
using Assets.Code.UI.Selection;
using Assets.Code.Utility;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.Building.Play;

namespace Game.Tests.Building
{
    /// <summary>The Cancel designation over another designation's blocks.</summary>
    [Collection("Player")]
    public class CancelTests
    {
        [Fact]
        public void CancelOverAMineDesignationRemovesIt()
        {
            Tool.Editor();
            // the editor hides the designation icons: their buttons pressed as a click on them would
            GameObject.Find("MasterIconPanel").transform.Find("Mine").GetComponent<Button>().onClick.Invoke();
            // a block no other test designates (SelectionManager's static list keeps the designations of earlier worlds)
            Tool.AimTop(C(7, Floor - 1, 2));
            Tool.Click();
            // The Mine command has to reach the WorkAllocator before the cancel, so that the
            // cancel is seen to finish it.
            World.Until(() => Engine.WorkAllocator.Commands.Any(c => c.Action.ActionType == ActionType.Mine), "the mine work");

            GameObject.Find("MasterIconPanel").transform.Find("Cancel").GetComponent<Button>().onClick.Invoke();
            Tool.AimTop(C(7, Floor - 1, 2));
            Tool.Click();
            // Null and destroyed entries are skipped because the static list keeps designations
            // from earlier worlds.
            World.Until(() => !SelectionManager.Selections.Any(s => s != null && !s.Destroyed && s.IconBehaviour.actionType == ActionType.Mine), "the mine designation to end");
            Assert.All(Engine.WorkAllocator.Commands.Where(c => c.Action.ActionType == ActionType.Mine), c => Assert.True(c.Finished));
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void CancelOverPartOfAMineDesignationKeepsTheRest()
        {
            Tool.Editor();
            GameObject.Find("MasterIconPanel").transform.Find("Mine").GetComponent<Button>().onClick.Invoke();
            UnityPlayer.Frame();
            // The drag runs across the tops of the three blocks at x 2 to 4, z 3. The points are
            // just under y 1, so they fall on the top faces.
            DragTests.Drag(Camera.main.WorldToScreenPoint(new Vector3(2.5f, 0.99f, 3.5f)), Camera.main.WorldToScreenPoint(new Vector3(4.5f, 0.99f, 3.5f)));
            // The newest selection with child cells is the one the drag just made.
            var mine = SelectionManager.Selections.Last(s => s != null && s.ChildObjects.Count > 0);
            Assert.Equal(3, mine.ChildObjects.Count);

            GameObject.Find("MasterIconPanel").transform.Find("Cancel").GetComponent<Button>().onClick.Invoke();
            Tool.AimTop(C(2, Floor - 1, 3));
            Tool.Click();
            Assert.False(mine.Destroyed);
            // Cancelling the block at x 2 leaves the same designation with x 3 and x 4, checked in
            // x order.
            Assert.Equal(new[] { C(3, Floor - 1, 3), C(4, Floor - 1, 3) }, mine.ChildObjects.OrderBy(c => c.X));
            Assert.Empty(World.Errors);
        }
    }
}
