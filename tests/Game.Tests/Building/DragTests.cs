/*
 * Tests mouse drags in the game's normal controls. The mouse is driven through console commands:
 * box selection, the one-kind rule, a click opening the research dialog, and Mine designations
 * over an area, including after reloading the editor from the main menu. Drag walks the pointer
 * from one screen point to another while the left button is held. Screen projects world points
 * through the main camera. Ladders creates ladders and returns them ordered by x, so their order
 * matches the coordinates given. Most tests record the work allocator's command count or the
 * selection first, and compare after the drag.
 */
using System.Linq;
using Assets.Code.Commands.Actions;
using Assets.Code.Forge;
using Assets.Code.Game;
using Assets.Code.Utility;
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using GameControls = Assets.Code.UI.Controls;
using static Game.Tests.Building.Play;

namespace Game.Tests.Building
{
    /// <summary>Mouse drags in the game's normal controls: box selection and designations over a range, on the editor world's flat floor (at y 0).</summary>
    [Collection("Player")]
    public class DragTests
    {
        /// <summary>From the console: presses the left button at the start, moves the mouse to the end while held, and lets go.</summary>
        internal static void Drag(Vector3 from, Vector3 to)
        {
            // Sends eleven pointer positions, at t = 0, 0.1 … 1, and holds the button right after
            // the first. The press therefore lands on `from`, and the release comes after the
            // pointer reaches `to`. Only x and y of each point are sent. Two frames then let the
            // controls act on the release.
            var console = new ConsoleCommands();
            for (int i = 0; i <= 10; i++)
            {
                var at = Vector3.Lerp(from, to, i / 10f);
                console.Run("point " + at.x + " " + at.y);
                if (i == 0) console.Run("hold Mouse0");
            }
            console.Run("release Mouse0");
            UnityPlayer.Frames(2);
        }

        static Vector3 Screen(Vector3 world)
        {
            // Gives pixel x and y, with z as the distance from the camera, which Drag ignores.
            return Camera.main.WorldToScreenPoint(world);
        }

        static GameObject[] Ladders(params Coordinate[] at)
        {
            foreach (var c in at) NetworkedInstanceHelper.Instance.RequestCreateObject(Play.Id("Ladder"), c, 0);
            UnityPlayer.Frame();
            // Filtered by name prefix and sorted by x position. With distinct x values this lines
            // up with the order the coordinates were passed in.
            return Engine.ObjectTracker.TrackedObjects.Where(g => g != null && g.name.StartsWith("Ladder")).OrderBy(g => g.transform.position.x).ToArray();
        }

        [Fact]
        public void DraggingABoxSelectsTheObjectsInside()
        {
            Tool.Editor();
            GameManager.GameMode = GameMode.New; // box selection is off in the prefab editor: the same world, played
            var ladders = Ladders(C(2, 1, 3), C(3, 1, 3), C(4, 1, 4), C(6, 1, 6));
            // The box runs from world (2.2, 3.2) to (4.8, 4.8) at height 1.5, widened by ten
            // pixels on each side. Ladders at x 2, 3 and 4 fall inside it, and the one at (6,1,6)
            // does not, hence Take(3).
            Drag(Screen(new Vector3(2.2f, 1.5f, 3.2f)) - new Vector3(10, 10, 0), Screen(new Vector3(4.8f, 1.5f, 4.8f)) + new Vector3(10, 10, 0));
            Assert.Equal(ladders.Take(3), GameControls.Instance.selectedGameObjects.OrderBy(g => g.transform.position.x));
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void ABoxTakesOnlyTheObjectsOfOneKind()
        {
            Tool.Editor();
            GameManager.GameMode = GameMode.New;
            var ladders = Ladders(C(2, Floor, 3), C(4, Floor, 4));
            NetworkedInstanceHelper.Instance.RequestCreateObject(Play.Id("FenceWhiteRight"), C(3, Floor, 3), 0);
            UnityPlayer.Frame();
            var fence = Engine.ObjectTracker.TrackedObjects.Single(g => g != null && g.name.StartsWith("FenceWhiteRight"));
            Drag(Screen(new Vector3(2.2f, Floor + 0.5f, 3.2f)) - new Vector3(10, 10, 0), Screen(new Vector3(4.8f, Floor + 0.5f, 4.8f)) + new Vector3(10, 10, 0));
            var picked = GameControls.Instance.selectedGameObjects;
            Assert.NotEmpty(picked);
            // The fence stands between the ladders. Either the fence alone or exactly both ladders
            // passes, never a mix. The message lists the picked names on failure.
            Assert.True(picked.SequenceEqual(new[] { fence }) || picked.OrderBy(g => g.transform.position.x).SequenceEqual(ladders), string.Join(", ", picked.Select(g => g.name)));
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void ClickOnAResearchDeskOpensItsDialogWhereACategoryAndOKSetTheResearch()
        {
            Tool.Editor();
            GameManager.GameMode = GameMode.New;
            NetworkedInstanceHelper.Instance.RequestCreateObject(Play.Id("ResearchDesk"), C(3, Floor, 4), 0);
            UnityPlayer.Frame();
            var desk = Object.FindObjectOfType<Assets.Code.Objects.ResearchDesk>().gameObject;
            // The Selection2D component is found by its type name string. Its craftDialog member
            // is then read through Wiring.Get.
            var selection = Object.FindObjectsOfType<MonoBehaviour>().First(m => m.GetType().Name == "Selection2D");
            var at = Screen(desk.transform.position + new Vector3(0.5f, 0.5f, 0.5f));
            // A drag with equal ends acts as a click at the desk's centre.
            Drag(at, at);
            var dialog = Wiring.Get<GameObject>(selection, "craftDialog");
            Assert.NotNull(dialog.GetComponent<ResearchDialog>());
            Assert.Same(Engine.Canvas.transform, dialog.transform.parent);
            Assert.Empty(GameControls.Instance.selectedGameObjects);
            // Controls stay off while the dialog is open. The OK button turns them back on, as the
            // later assertion checks.
            Assert.False(GameControls.Instance.ControlsEnabled);

            var categories = dialog.transform.Find("Categories").Cast<Transform>().Select(t => t.name).ToArray();
            Assert.Equal(new[] { "Furniture", "Energy" }, categories);
            dialog.transform.Find("Categories").Find("Furniture").GetComponent<Button>().onClick.Invoke();
            Assert.Equal(new[] { "Cot", "Table" }, dialog.transform.Find("Items").GetComponentsInChildren<Text>().Where(t => t.name == "ItemName").Select(t => t.text));
            dialog.transform.Find("ResearchOK").GetComponent<Button>().onClick.Invoke();
            UnityPlayer.Frame();
            // Unity's overloaded == reports a destroyed object as null. A plain reference check
            // would not.
            Assert.True(dialog == null);
            Assert.Equal(Assets.Code.Objects.ResearchCategory.Furniture, Assets.Code.Objects.ResearchTree.Instance.ActiveCategory);
            Assert.True(GameControls.Instance.ControlsEnabled);
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void MineDesignationDraggedOverAnAreaMarksEveryBlock()
        {
            Tool.Editor();
            // Only commands added after this count are examined, through Skip(before).
            var before = Engine.WorkAllocator.Commands.Count;
            GameObject.Find("MasterIconPanel").transform.Find("Mine").GetComponent<Button>().onClick.Invoke();
            UnityPlayer.Frame();
            // y 0.99 sits just under the top face of the floor blocks at y 0. From (2.5, 3.5) to
            // (4.5, 4.5) this covers cells x 2..4, z 3..4, six blocks.
            Drag(Screen(new Vector3(2.5f, 0.99f, 3.5f)), Screen(new Vector3(4.5f, 0.99f, 4.5f)));

            var commands = Engine.WorkAllocator.Commands.Skip(before).ToArray();
            Assert.All(commands, c => Assert.Equal(ActionType.Mine, c.Action.ActionType));
            Assert.Equal(new CubicIterator(C(2, 0, 3), C(4, 0, 4)).OrderBy(c => c.X).ThenBy(c => c.Z),
                commands.Select(c => c.TargetObject.transform.position.ToCoordinate()).OrderBy(c => c.X).ThenBy(c => c.Z));
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void TheNextWorldFromTheMenuTakesDesignationsWhereTheLastHadThem()
        {
            Tool.Editor();
            GameObject.Find("MasterIconPanel").transform.Find("Mine").GetComponent<Button>().onClick.Invoke();
            UnityPlayer.Frame();
            Drag(Screen(new Vector3(2.5f, 0.99f, 3.5f)), Screen(new Vector3(4.5f, 0.99f, 4.5f)));
            World.Click("Menu");
            World.Click("MainMenuButton");
            World.Until(() => SceneManager.GetSceneByName("MainMenuScene").isLoaded, "the main menu");
            UnityPlayer.Frames(2);
            World.Click("PrefabEditor");
            World.Started(GameMode.PrefabEditor);
            World.Until(() => Engine.ChunkManager.Chunks.All(c => c.Ready), "the chunks");
            // Aims the camera back over ground cell (4,4) at tilt 89, so the same screen points
            // hit the same cells in the new world.
            Tool.View(World.Ground(4, 4).ToVector3(), 0, 89, 14);

            GameObject.Find("MasterIconPanel").transform.Find("Mine").GetComponent<Button>().onClick.Invoke();
            UnityPlayer.Frame();
            Drag(Screen(new Vector3(2.5f, 0.99f, 3.5f)), Screen(new Vector3(4.5f, 0.99f, 4.5f)));
            // Six is the 3 by 2 area of one drag. This counts every Mine command of the allocator,
            // not only those added after the reload.
            Assert.Equal(6, Engine.WorkAllocator.Commands.Count(c => c.Action.ActionType == ActionType.Mine));
        }
    }
}
