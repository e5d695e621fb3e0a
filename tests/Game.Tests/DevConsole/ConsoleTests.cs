/*
 * Drives the developer console through the chat panel. Each test builds a world with a World
 * helper, types lines through Command and reads the reply back as the last text under ChatEntries.
 * Cheat commands act only once /idkfa has been entered, so most tests send it first. Other tests
 * check what the debug window, the F6 command icons, the free camera, the path debuggers and the
 * loading text show. Saves made by a test get a random name and are deleted in a finally block, so
 * a failed assertion still leaves no save folder behind.
 */
using System.Linq;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Forge;
using Assets.Code.Game;
using Assets.Code.Utility;
using Assets.Code.World;
using Assets.Code.UI;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.DevConsole
{
    /// <summary>
    /// Tests in one xUnit collection do not run in parallel with each other; these share the
    /// running player and its static state, such as Engine and the UI singletons.
    /// </summary>
    [Collection("Player")]
    public class ConsoleTests
    {
        /// <summary>Tab opens the chat, the line is typed and entered.</summary>
        static void Command(string line)
        {
            // The panel must be open before the line is entered, and the assert fails at once if
            // one frame after Tab it is still closed.
            UnityPlayer.PressKey(KeyCode.Tab);
            UnityPlayer.Frame();
            Assert.True(World.Go("Canvas", "ChatPanel").activeSelf);
            Ui.Enter(World.Go("Canvas", "ChatPanel").GetComponentInChildren<InputField>(), line);
        }

        static string LastLine()
        {
            // LastOrDefault gives null when there are no chat lines yet, so a comparison with an
            // expected reply fails instead of throwing.
            return Ui.Texts(World.Go("Canvas", "ChatEntries").transform).LastOrDefault();
        }

        [Fact]
        public void CheatsOnlyAfterIdkfaThenGiveAndTake()
        {
            World.PrefabEditor();
            // The starting count is read first because the editor world may already hold some
            // Dirt1; every later check is relative to it.
            var dirt = Engine.GlobalInventory.ItemCount("Dirt1");
            Command("/give 5 Dirt1");
            // Without cheats /give is ignored: the count is unchanged, and the chat panel still
            // closes after the line is entered.
            Assert.Equal(dirt, Engine.GlobalInventory.ItemCount("Dirt1"));
            Assert.False(World.Go("Canvas", "ChatPanel").activeSelf);

            Command("/idkfa");
            Assert.Equal("Cheats Enabled", LastLine());
            Assert.True(ChatController.Instance.CheatsActive);
            Command("/give 5 Dirt1");
            Assert.Equal(dirt + 5, Engine.GlobalInventory.ItemCount("Dirt1"));
            Assert.StartsWith("Gave 5 ", LastLine());
            Command("/take 3 Dirt1");
            // Giving 5 and then taking 3 leaves dirt + 2.
            Assert.Equal(dirt + 2, Engine.GlobalInventory.ItemCount("Dirt1"));
            // By the end of these commands the status message object is active.
            Assert.True(StatusMessageManager().activeSelf);
        }

        static GameObject StatusMessageManager()
        {
            // Fully qualified because inside this class the simple name StatusMessageManager
            // resolves to this method, not to the type.
            return Code.Forge.StatusMessageManager.Instance.gameObject;
        }

        [Fact]
        public void TimeWeatherFreezeAndBadArguments()
        {
            World.PrefabEditor();
            Command("/idkfa");
            Command("/settime 7");
            Assert.Equal(7f, Object.FindObjectOfType<TOD_Sky>().Cycle.Hour);
            // A non-numeric hour is rejected and leaves the clock at 7.
            Command("/settime seven");
            Assert.Equal(7f, Object.FindObjectOfType<TOD_Sky>().Cycle.Hour);

            Command("/weather Foggy");
            Assert.Equal(WeatherType.Foggy, Object.FindObjectOfType<Weather>().WeatherType);
            Assert.Equal("Weather changed to Foggy", LastLine());
            Command("/weather Hail");
            // Hail is not accepted: the reply starts with the error text and the weather stays
            // Foggy.
            Assert.StartsWith("Invalid weather arguments", LastLine());
            Assert.Equal(WeatherType.Foggy, Object.FindObjectOfType<Weather>().WeatherType);

            Command("/freezekin");
            Assert.True(ChatController.Instance.FrozenKin);
            // /freezekin toggles, so a second entry turns the freeze off again.
            Command("/freezekin");
            Assert.False(ChatController.Instance.FrozenKin);
            Command("/jump");
            // An unknown command gets no reply of its own; the typed line itself is the last chat
            // entry.
            Assert.Equal("/jump", LastLine());
        }

        [Fact]
        public void DebugWindowLogsTheSaveResult()
        {
            // A six-hex-digit suffix from a new Guid, e.g. "test 3fa9c1", keeps runs from reusing
            // a save folder.
            var save = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                World.PrefabEditor();
                Ui.SaveAs(save);
                // The debug window's last line reports the result of the save.
                Assert.EndsWith(" -> Saved succesfully", Ui.Texts(World.Go("Canvas", "DebugWindow").transform).Last());
            }
            finally
            {
                Ui.DeleteSave(save);
            }
        }

        [Fact]
        public void F6ShowsAnIconForEachCommand()
        {
            World.PrefabEditor();
            var target = new GameObject("Tree");
            // The command's target is a plain GameObject carrying a ChopAction; no terrain or Kin
            // is involved.
            var command = new Command(target.AddComponent<ChopAction>(), target);
            Engine.WorkAllocator.AddCommand(command);
            UnityPlayer.Frame();
            var icons = World.Go("Canvas", "DebugItems").transform;
            // One queued command gives one icon under DebugItems, and it stays hidden until F6 is
            // pressed.
            Assert.Equal(1, icons.childCount);
            Assert.False(icons.GetChild(0).gameObject.activeSelf);

            UnityPlayer.PressKey(KeyCode.F6);
            UnityPlayer.Frame();
            Assert.True(icons.GetChild(0).gameObject.activeSelf);

            // Removing the command destroys its icon by the next frame, leaving DebugItems empty.
            Engine.WorkAllocator.RemoveCommand(command, true, true);
            UnityPlayer.Frame();
            Assert.Equal(0, icons.childCount);
        }

        [Fact]
        public void DebugSwitchesToTheFreeCameraAndBack()
        {
            World.Editor();
            var main = Engine.MainCamera.gameObject;
            var free = main.GetComponent<Assets.Code.UI.GhostFreeRoamCamera>();
            Assert.False(free.enabled);
            Command("/idkfa");
            Command("/debug");
            Assert.Equal("Debug mode Enabled", LastLine());
            Assert.True(free.enabled);
            // Debug mode swaps cameras: the free-roam camera is enabled and the RTS camera
            // disabled.
            Assert.False(main.GetComponent<RtsVoxelCamera>().enabled);
            var start = main.transform.position;
            for (int i = 0; i < 10; i++) { UnityPlayer.PressKey(KeyCode.W); UnityPlayer.Frame(); }
            // The dot product projects the movement onto the camera's forward axis, so ten frames
            // of W must move it more than 1 unit forward; sideways or upward movement does not
            // count.
            Assert.True(Vector3.Dot(main.transform.position - start, main.transform.forward) > 1f);

            Command("/debug");
            Assert.False(free.enabled);
            Assert.True(main.GetComponent<RtsVoxelCamera>().enabled);
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void PathDebuggersShowPathRegionsOnceTurnedOn()
        {
            var save = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                // The work sits in ShowPathRegions so that the finally block deletes the save
                // however the checks fail.
                ShowPathRegions(save);
            }
            finally
            {
                Ui.DeleteSave(save);
            }
        }

        static void ShowPathRegions(string save)
        {
            Ui.LoadedGame(save);
            var go = GameObject.Find("PathDebug");
            var debugger = go.GetComponent<Assets.Code.Pathfinding.PathfindingDebugger>();
            var range = new CoordinateRange(new Coordinate(0, 0, 0), new Coordinate(3, 15, 3));
            // This first report arrives while the debugger is disabled, so 60 frames later there
            // must still be no markers.
            NetworkedInstanceHelper.Instance.RequestFinished(range, Assets.Code.Entities.UpdateInfo.Floor);
            UnityPlayer.Frames(60);
            Assert.Equal(0, go.transform.childCount); // off until a developer turns it on
            debugger.enabled = true;
            UnityPlayer.Frame();
            // The range is reported again so that the now enabled debugger has an update to draw.
            NetworkedInstanceHelper.Instance.RequestFinished(range, Assets.Code.Entities.UpdateInfo.Floor);
            World.Until(() => go.transform.childCount > 0, "the path markers");
            UnityPlayer.Frame();
            Assert.Empty(World.Errors);
            var markers = go.transform.Cast<Transform>().ToArray();
            // Each marker must stand on a cell whose PathID is not zero.
            Assert.All(markers, m => Assert.NotEqual(0, Engine.TerrainEntity[m.position.ToCoordinate()].PathID));
            // Markers are grouped by their cell's PathID. Single demands exactly one colour within
            // each group, and the final Distinct check demands that no two groups share a colour;
            // e.g. three path regions must give three different colours.
            var colours = markers.GroupBy(m => Engine.TerrainEntity[m.position.ToCoordinate()].PathID)
                .Select(g => g.Select(m => m.GetChild(0).GetComponent<MeshRenderer>().material.color).Distinct().Single()).ToArray();
            Assert.Equal(colours.Length, colours.Distinct().Count());

            // VisualisePaths: with its flag on, a click shows the path groups around the block under the mouse.
            debugger.enabled = false;
            // Destroy takes effect at the end of the frame, hence the frame that follows; clearing
            // the old markers lets the click's markers be told apart.
            foreach (Transform m in markers) Object.Destroy(m.gameObject);
            UnityPlayer.Frame();
            go.GetComponent<VisualisePaths>().Visualise = true;
            var rts = Engine.MainCamera.GetComponent<RtsVoxelCamera>();
            rts.LookAt = World.Ground(2, 2).ToVector3();
            rts.Tilt = 89;
            rts.Distance = 10;
            UnityPlayer.Frames(3);
            // The mouse is aimed 0.05 below the cell's lower face, at its centre in x and z, from
            // a camera tilted 89 degrees and 10 units away.
            Input.mousePosition = Engine.MainCamera.WorldToScreenPoint(World.Ground(2, 2).ToVector3() + new Vector3(0.5f, -0.05f, 0.5f));
            UnityPlayer.PressKey(KeyCode.Mouse0);
            UnityPlayer.Frames(2);
            // A marker must sit exactly on that cell, and the label two children down must show
            // the cell's PathID as text.
            Assert.Contains(go.transform.Cast<Transform>(), t => t.position == World.Ground(2, 2).ToVector3()
                && t.GetChild(0).GetChild(0).GetComponent<TextMesh>().text == Engine.TerrainEntity[World.Ground(2, 2)].PathID.ToString());
        }

        [Fact]
        public void LoadingStagesShownInTheDebugText()
        {
            World.Menu();
            World.Click("New");
            World.Until(() => GameManager.Instance != null && GameManager.GameMode == GameMode.New, "the new game's scene");
            World.Frames(2);
            World.Click("Translocate");
            // debugTextOutput is the Text the loading stages are written into; it is polled every
            // frame until SceneReady.
            var debug = Wiring.Get<Text>(GameManager.Instance, "debugTextOutput");
            var stages = new System.Collections.Generic.List<string>();
            World.Until(() =>
            {
                // Only changes are recorded, so a stage shown for many frames appears once in the
                // list.
                if (stages.LastOrDefault() != debug.text) stages.Add(debug.text);
                return GameManager.SceneReady;
            }, "the scene to be ready");
            Assert.Contains("Chunk Generation", stages);
            // IndexOf gives -1 for a missing entry, so this also fails when "Chunk Generation 2"
            // never appeared.
            Assert.True(stages.IndexOf("Chunk Generation") < stages.IndexOf("Chunk Generation 2"));
            // The final text must be Scene Ready.
            Assert.Equal("Scene Ready", stages.Last());
        }
    }
}
