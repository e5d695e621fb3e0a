using System.Linq;
using Assets.Code.Commands.Actions;
using Assets.Code.Entities;
using Assets.Code.UI.BuildingTaskbar;
using Assets.Code.UI.Taskbar;
using Assets.Code.Utility;
using UnityEngine;
using Xunit;
using static Game.Tests.Building.Play;

namespace Game.Tests.Building
{
    /// <summary>The alternative mine selector (nothing in the game launches it): launched as its user would, on the editor world's flat floor (at y 0).</summary>
    [Collection("Player")]
    public class SelectorTests
    {
        /// <summary>
        /// Loads the editor world and launches the selector for mining, then runs three frames so
        /// the selector is active before the test aims.
        /// </summary>
        static Selector Launch()
        {
            Tool.Editor();
            var selector = Object.Instantiate(Resources.Load<GameObject>("Selector")).GetComponent<Selector>();
            selector.Launch(ActionType.Mine);
            UnityPlayer.Frames(3);
            return selector;
        }

        [Fact]
        public void MineSelectorMarksEveryBlockOfTheDraggedAreaForMining()
        {
            Launch();
            var before = Engine.WorkAllocator.Commands.Count;
            Tool.AimTop(C(2, 0, 3));
            Tool.Click();
            Tool.AimCell(C(4, 0, 4));
            Tool.Click();

            var commands = Engine.WorkAllocator.Commands.Skip(before).ToArray();
            // The drag covers x 2..4 and z 3..4 on the single layer y 0, so 3 × 2 = 6 blocks, one
            // command each.
            Assert.Equal(6, commands.Length);
            Assert.All(commands, c => Assert.Equal(ActionType.Mine, c.Action.ActionType));
            // Both sides are sorted by X then Z, so only the set of targets is compared and the
            // order of the commands is free.
            Assert.Equal(new CubicIterator(C(2, 0, 3), C(4, 0, 4)).OrderBy(c => c.X).ThenBy(c => c.Z),
                commands.Select(c => c.TargetObject.transform.position.ToCoordinate()).OrderBy(c => c.X).ThenBy(c => c.Z));
        }

        [Fact]
        public void AreaWithAnEmptyBlockIsRefusedAndEscapeEndsTheSelector()
        {
            Launch();
            // Emptying (1, 0, 3) puts an air block into the area the drag below covers.
            Play.Build(UpdateInfo.Delta, 0, C(1, 0, 3)); // a hole in the floor
            var before = Engine.WorkAllocator.Commands.Count;
            Tool.AimTop(C(2, 0, 3));
            Tool.Click();
            Tool.AimCell(C(1, 0, 3)); // the block is air
            Tool.Click();
            Assert.Equal(before, Engine.WorkAllocator.Commands.Count);
            // A red ghost means the area was refused, and no command was added.
            Assert.Equal(Color.red, Tool.Ghost());

            Tool.Press(KeyCode.Escape);
            // After Escape the shape controller is completed, so the later click must add nothing.
            Assert.Equal(ControllerState.Completed, Object.FindObjectOfType<ShapeController>().State);
            Tool.AimCell(C(3, 0, 3));
            Tool.Click();
            Assert.Equal(before, Engine.WorkAllocator.Commands.Count);
        }
    }
}
