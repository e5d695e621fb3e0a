using System.Linq;
using Assets.Code.Commands.Actions;
using Assets.Code.Forge;
using Assets.Code.Game;
using Assets.Code.Utility;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using GameControls = Assets.Code.UI.Controls;
using static Game.Tests.Building.Play;

namespace Game.Tests.Building
{
    /// <summary>Mouse drags in the game's normal controls: box selection (E6) and designations over a range (F2), on the editor world's flat ground (top at y 31).</summary>
    [Collection("Player")]
    public class DragTests
    {
        /// <summary>Presses the left button where the mouse is, moves it to the end while held, and lets go.</summary>
        static void Drag(Vector3 from, Vector3 to)
        {
            Input.mousePosition = from;
            UnityPlayer.HoldKey(KeyCode.Mouse0, true);
            UnityPlayer.Frames(3);
            for (int i = 1; i <= 10; i++)
            {
                Input.mousePosition = Vector3.Lerp(from, to, i / 10f);
                UnityPlayer.Frame();
            }
            UnityPlayer.HoldKey(KeyCode.Mouse0, false);
            UnityPlayer.Frames(3);
        }

        static Vector3 Screen(Vector3 world)
        {
            return Camera.main.WorldToScreenPoint(world);
        }

        static GameObject[] Ladders(params Coordinate[] at)
        {
            foreach (var c in at) NetworkedInstanceHelper.Instance.RequestCreateObject(Play.Id("Ladder"), c, 0);
            UnityPlayer.Frame();
            return Engine.ObjectTracker.TrackedObjects.Where(g => g != null && g.name.StartsWith("Ladder")).OrderBy(g => g.transform.position.x).ToArray();
        }

        [Fact]
        public void E6_DraggingABoxSelectsTheObjectsInside()
        {
            Tool.Editor();
            GameManager.GameMode = GameMode.New; // box selection is off in the prefab editor: the same world, played
            var ladders = Ladders(C(2, 32, 3), C(3, 32, 3), C(4, 32, 4), C(6, 32, 6));
            Drag(Screen(new Vector3(2.2f, 32.5f, 3.2f)) - new Vector3(10, 10, 0), Screen(new Vector3(4.8f, 32.5f, 4.8f)) + new Vector3(10, 10, 0));
            Assert.Equal(ladders.Take(3), GameControls.Instance.selectedGameObjects.OrderBy(g => g.transform.position.x));
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void E6_ABoxTakesOnlyTheObjectsOfOneKind()
        {
            Tool.Editor();
            GameManager.GameMode = GameMode.New;
            var ladders = Ladders(C(2, 32, 3), C(4, 32, 4));
            NetworkedInstanceHelper.Instance.RequestCreateObject(Play.Id("FenceWhiteRight"), C(3, 32, 3), 0);
            UnityPlayer.Frame();
            var fence = Engine.ObjectTracker.TrackedObjects.Single(g => g != null && g.name.StartsWith("FenceWhiteRight"));
            Drag(Screen(new Vector3(2.2f, 32.5f, 3.2f)) - new Vector3(10, 10, 0), Screen(new Vector3(4.8f, 32.5f, 4.8f)) + new Vector3(10, 10, 0));
            var picked = GameControls.Instance.selectedGameObjects;
            Assert.NotEmpty(picked);
            Assert.True(picked.SequenceEqual(new[] { fence }) || picked.OrderBy(g => g.transform.position.x).SequenceEqual(ladders), string.Join(", ", picked.Select(g => g.name)));
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void E6_ClickOnAResearchDeskOpensItsDialogAndAClickAwayClosesIt()
        {
            Tool.Editor();
            GameManager.GameMode = GameMode.New;
            var desk = Ladders(C(3, 32, 4)).Single();
            desk.tag = "ResearchDesk"; // as the research desk's prefab is tagged
            var selection = Object.FindObjectsOfType<MonoBehaviour>().First(m => m.GetType().Name == "Selection2D");
            var at = Screen(desk.transform.position + new Vector3(0.5f, 0.5f, 0.5f));
            Drag(at, at);
            var dialog = Wiring.Get<GameObject>(selection, "craftDialog");
            Assert.NotNull(dialog);
            Assert.NotNull(Engine.Canvas);
            Assert.Same(Engine.Canvas.transform, dialog.transform.parent);
            Assert.Empty(GameControls.Instance.selectedGameObjects);

            var away = Screen(new Vector3(6.5f, 32f, 6.5f));
            Drag(away, away);
            Assert.True(dialog == null);
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void F2_MineDesignationDraggedOverAnAreaMarksEveryBlock()
        {
            Tool.Editor();
            var before = Engine.WorkAllocator.Commands.Count;
            GameObject.Find("MasterIconPanel").transform.Find("Mine").GetComponent<Button>().onClick.Invoke();
            UnityPlayer.Frame();
            Drag(Screen(new Vector3(2.5f, 31.99f, 3.5f)), Screen(new Vector3(4.5f, 31.99f, 4.5f)));

            var commands = Engine.WorkAllocator.Commands.Skip(before).ToArray();
            Assert.All(commands, c => Assert.Equal(ActionType.Mine, c.Action.ActionType));
            Assert.Equal(new CubicIterator(C(2, 31, 3), C(4, 31, 4)).OrderBy(c => c.X).ThenBy(c => c.Z),
                commands.Select(c => c.TargetObject.transform.position.ToCoordinate()).OrderBy(c => c.X).ThenBy(c => c.Z));
            Assert.Empty(World.Errors);
        }
    }
}