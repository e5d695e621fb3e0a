/*
 * Exercises the game's input controller through simulated frames. Keys are pressed one frame at a
 * time, and the mouse is placed by projecting a world point through the active camera. Assertions
 * read the controller's mode, selection, cameras and panels, and several tests reach private
 * fields by name through Wiring. Helpers build the worlds needed, from the bare editor to a loaded
 * game with the starting Kin. Tests that make saves delete them in a finally block, and all of
 * them share the static player world, so the Player collection runs them one at a time.
 */
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Game;
using Assets.Code.Objects;
using Code.World;
using Assets.Code.UI;
using Assets.Code.UI.FPS;
using Assets.Code.Utility;
using Game.Tests.Building;
using Game.Tests.Kin;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using GameControls = Assets.Code.UI.Controls;

namespace Game.Tests.PlayerInput
{
    [Collection("Player")]
    public class ControlsTests
    {
        /// <summary>
        /// Read on each use, so it always follows the instance of whichever world the test has just
        /// started.
        /// </summary>
        static GameControls C { get { return GameControls.Instance; } }

        /// <summary>Points the mouse at a place in the world, seen through the current camera.</summary>
        static void Aim(Vector3 at)
        {
            // WorldToScreenPoint projects through whichever camera is current, so the same world
            // point aims correctly in the RTS, FPS and isometric views.
            Input.mousePosition = C.CurrentCamera.WorldToScreenPoint(at);
        }

        static float Turn(float angle)
        {
            // Wraps an angle into -180 to 180: 350 gives (890 % 360) - 180 = -10, and 10 gives
            // (550 % 360) - 180 = 10, so a small turn either way keeps its sign.
            return (angle + 540f) % 360f - 180f;
        }

        static void Press(KeyCode key, int frames = 1)
        {
            // Each frame carries one key press, so holding a key for n frames means n presses,
            // each followed by an update.
            for (int i = 0; i < frames; i++)
            {
                UnityPlayer.PressKey(key);
                UnityPlayer.Frame();
            }
        }

        /// <summary>The starting Kin, spawned in the world as a new game does, with the camera over them.</summary>
        static GameObject[] SpawnKin()
        {
            // KinMaker caches the body-part prefabs in a static; the host makes new prefabs for each world of the test run.
            typeof(Code.Attributes.Kin.KinMaker).GetField("bodyPartLookup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .SetValue(null, new System.Collections.Generic.Dictionary<Code.Attributes.Kin.BodyPartDefinition, GameObject>());
            // Spawns the Kin as a new game does and returns their spawn point, which the RTS
            // camera is pointed at below.
            var at = Object.FindObjectOfType<KinSpawnManager>().SpawnInitialKin();
            Object.FindObjectOfType<Assets.Code.World.EventManager>().enabled = false; // no world events (starvation) in these tests
            UnityPlayer.Frames(5);
            var rts = Engine.MainCamera.GetComponent<RtsVoxelCamera>();
            rts.LookAt = at.ToVector3();
            rts.Distance = 12;
            UnityPlayer.Frames(2);
            // Entries that compare equal to null are left out, so every element returned is a live
            // Kin object.
            return KinInfo.AllKin.Where(k => k != null).ToArray();
        }

        /// <summary>
        /// A played game (the taskbar's every icon shown) with the starting Kin: the editor's world with its Kin saved, then
        /// loaded from the main menu. The caller deletes the save.
        /// </summary>
        static void LoadedGameWithKin(string save)
        {
            // The Kin are spawned in the editor world and saved there. The main menu, save pick
            // and load button then walk the same path a player uses.
            World.Editor();
            SpawnKin();
            Ui.SaveAs(save);
            World.Menu();
            Ui.PickSave(save);
            World.Click("LoadGameButton");
            World.Started(Assets.Code.Game.GameMode.LoadGame);
            // Waits until at least one non-null Kin is listed, so callers never read an empty
            // AllKin after the load.
            World.Until(() => KinInfo.AllKin.Count(k => k != null) > 0, "the loaded Kin");
            UnityPlayer.Frame();
        }

        [Fact]
        public void ControlsFollowTheInputModeAndCanBeSwitchedOff()
        {
            World.Editor();
            var mine = GameObject.Find("MasterIconPanel").transform.Find("Mine").gameObject;
            mine.GetComponent<UnityEngine.UI.Button>().onClick.Invoke(); // as the taskbar's Mine (the editor hides it)
            UnityPlayer.Frames(2);
            // After two frames the Mine icon has put the controller in Add mode with an active
            // selection.
            Assert.Equal(InputMode.Add, C.InputMode);
            Assert.NotNull(C.ActiveSelection);

            // One Escape press leaves Add mode and clears the active selection.
            Press(KeyCode.Escape);
            Assert.Equal(InputMode.Normal, C.InputMode);
            Assert.Null(C.ActiveSelection);

            var keys = Engine.MainCamera.GetComponent<RtsVoxelCameraKeys>();
            C.DisableControls();
            Assert.False(C.ControlsEnabled);
            // Disabling controls switches off both the controller component and the camera's key
            // movement, and enabling brings all three flags back.
            Assert.False(C.enabled || keys.enabled);
            C.EnableControls();
            Assert.True(C.ControlsEnabled && C.enabled && keys.enabled);
        }

        [Fact]
        public void DialogsAreClosedAndMovementCanBeHeld()
        {
            World.Editor();
            var dialog = new GameObject("SomeDialog") { tag = "Dialog" };
            var popup = new GameObject("Popup") { tag = "UIDestroyOnClose" };
            // Both objects are found by their tags. The Dialog one is hidden, and the
            // UIDestroyOnClose one is destroyed by the next frame.
            Assert.True(C.AnyDialogsToBeClosed());
            C.CloseDialogs();
            UnityPlayer.Frame();
            Assert.False(dialog.activeSelf);
            // Unity's overloaded == makes the destroyed popup compare equal to null.
            Assert.True(popup == null);
            Assert.False(C.AnyDialogsToBeClosed());

            var keys = Engine.MainCamera.GetComponent<RtsVoxelCameraKeys>();
            C.DisableMovement();
            Assert.False(keys.enabled);
            // Movement is switched apart from the controls as a whole: only the camera keys go
            // off, while the controller stays enabled.
            Assert.True(C.ControlsEnabled);
            C.EnableMovement();
            Assert.True(keys.enabled);
        }

        [Fact]
        public void MovementStaysAfterTheBuildSearchIsClearedByATab()
        {
            World.Editor();
            Tool.OpenBuilding();
            World.Text("Search", "brick");
            // the tab clears the search (no typing): the camera can still move
            World.Click("floors");
            Assert.True(Engine.MainCamera.GetComponent<RtsVoxelCameraKeys>().enabled);
        }

        [Fact]
        public void RightClickOnAKinSelectsItAndOpensItsActionMenu()
        {
            World.Editor();
            var kin = SpawnKin()[0];
            // The Kin is moved to a known ground cell and given a frame, so its collider bounds
            // are read at the new place.
            kin.transform.position = World.Ground(-4, 3).ToVector3();
            UnityPlayer.Frame();
            Aim(kin.GetComponent<Collider>().bounds.center);
            Press(KeyCode.Mouse1);
            Assert.Equal(new[] { kin }, C.selectedGameObjects);
            // Private fields are read by name: the context menu builder must hold exactly the
            // right-clicked Kin as the objects it acts on.
            var menu = Wiring.Get<Component>(C, "contextMenuBuilder");
            Assert.Equal(new[] { kin }, Wiring.Get<GameObject[]>(menu, "affectedObjects"));
            // An empty error list means the right click logged nothing along the way.
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void CameraKeyCyclesRtsFpsAndIsometricViews()
        {
            World.Editor();
            var quality = QualitySettings.GetQualityLevel();
            var iso = Wiring.Get<RtsVoxelCamera>(C, "IsometricCam");
            // Each F press moves one step round the cycle RTS, FPS, isometric and back to RTS. The
            // FPS step deactivates the RTS camera's object and makes the FPS child camera current.
            Press(KeyCode.F);
            Assert.True(C.FPSPlayerCam.activeSelf);
            Assert.False(C.MainCamera.gameObject.activeSelf);
            Assert.Same(C.FPSPlayerCam.GetComponentInChildren<Camera>(), C.CurrentCamera);

            Press(KeyCode.F);
            Assert.True(iso.gameObject.activeSelf);
            Assert.False(C.FPSPlayerCam.activeSelf);
            // The isometric view sets quality level 4, and returning to RTS puts back the level
            // recorded before the first press.
            Assert.Equal(4, QualitySettings.GetQualityLevel());

            Press(KeyCode.F);
            Assert.True(C.MainCamera.gameObject.activeSelf);
            Assert.False(iso.gameObject.activeSelf);
            Assert.Equal(quality, QualitySettings.GetQualityLevel());
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void AClickInTheFpsAndIsometricViewsSelectsAKin()
        {
            World.Editor();
            var spawned = SpawnKin();
            var kin = spawned[0];
            foreach (var other in spawned.Skip(1)) other.SetActive(false); // none stands in the line of sight
            Folk.Chat("/freezekin");
            Input.mousePosition = new Vector3(960f, 540f, 0f); // the FPS view's cross-hair: the player turns to aim
            Press(KeyCode.F);
            var eye = C.CurrentCamera.transform;
            // The FPS camera is turned straight at the Kin's collider centre, so the centred
            // cursor set above falls on it.
            eye.rotation = Quaternion.LookRotation(kin.GetComponent<Collider>().bounds.center - eye.position);
            Press(KeyCode.Mouse1);
            Assert.Equal(new[] { kin }, C.selectedGameObjects);

            // Clearing the selection first means the second assertion proves the isometric click
            // on its own.
            C.DeselectHighlights();
            Press(KeyCode.F);
            Aim(kin.GetComponent<Collider>().bounds.center);
            Press(KeyCode.Mouse1);
            Assert.Equal(new[] { kin }, C.selectedGameObjects);
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void RtsCameraPansWithKeysAndFollowsTheGroundHeight()
        {
            World.Editor();
            var rts = Engine.MainCamera.GetComponent<RtsVoxelCamera>();
            rts.LookAt = new Vector3(0, 60, 0);
            var start = rts.LookAt;
            // D is held for 20 frames, then 200 idle frames let the camera finish moving before
            // its look-at point is read.
            Press(KeyCode.D, 20);
            UnityPlayer.Frames(200);
            var at = rts.LookAt;
            Assert.True((new Vector3(at.x, 0, at.z) - new Vector3(start.x, 0, start.z)).magnitude > 1f);
            // The + 1 below cancels this - 1, so the accepted band is World.Ground(x, z).Y +
            // LookAtHeightOffset ± 1.5 at the cell under the new look-at point. For example, Y 5
            // with offset 2 accepts 5.5 to 8.5.
            var ground = World.Ground(Mathf.FloorToInt(at.x), Mathf.FloorToInt(at.z)).Y - 1;
            Assert.InRange(at.y, ground + 1 + rts.LookAtHeightOffset - 1.5f, ground + 1 + rts.LookAtHeightOffset + 1.5f);
            // The camera orbits its look-at point: its position is LookAt backed off by Distance
            // along the forward vector of the rotation (Tilt, Rotation, 0).
            Assert.Equal(rts.LookAt - Quaternion.Euler(rts.Tilt, rts.Rotation, 0) * Vector3.forward * rts.Distance, rts.transform.position);
        }

        [Fact]
        public void FpsCameraLandsOnTheGroundWalksAndIsStoppedByWalls()
        {
            World.Editor();
            Engine.MainCamera.GetComponent<RtsVoxelCamera>().LookAt = new Vector3(6, 1, -5);
            UnityPlayer.Frames(100); // the RTS camera eases down onto the ground (HeightSmoothing): the FPS camera starts where it is
            Press(KeyCode.F);
            var player = C.FPSPlayerCam.transform;
            Assert.Equal(new Vector2(6, -5), new Vector2(player.position.x, player.position.z)); // where the RTS camera looked
            var feet = player.position.VectorMidPointRound().ToCoordinate();
            // Either the cell at the player's rounded position or the one below it must be solid,
            // so the player stands on ground.
            Assert.False(Engine.TerrainEntity[feet].Empty && Engine.TerrainEntity[feet + Coordinate.Down].Empty);
            var start = player.position;
            // Twenty frames of W must carry the player more than half a unit.
            Press(KeyCode.W, 20);
            Assert.True((player.position - start).magnitude > 0.5f);

            var forward = player.GetChild(0).forward;
            forward.y = 0;
            forward.Normalize();
            // The wall centre is three units ahead along the view's horizontal forward direction,
            // rounded to a block cell.
            var wallAt = (player.position + forward * 3).VectorMidPointRound().ToCoordinate();
            // Two crossing 5-by-5 brick walls are built, one along x and one along z, so one lies
            // across the path whichever axis the forward direction leans toward. Heights run from
            // one below to three above the centre.
            for (int y = -1; y < 4; y++)
                for (int side = -2; side <= 2; side++)
                    Engine.TerrainEntity[wallAt + new Coordinate(side, y, 0)] = new Block(Play.Id("Brick1"));
            for (int y = -1; y < 4; y++)
                for (int side = -2; side <= 2; side++)
                    Engine.TerrainEntity[wallAt + new Coordinate(0, y, side)] = new Block(Play.Id("Brick1"));
            var before = player.position;
            Press(KeyCode.W, 40);
            // After 40 more frames of W, the player must still be over a unit from the wall centre
            // and have moved less than three units, the distance to the wall.
            Assert.True((player.position - wallAt.ToVector3()).magnitude > 1f);
            Assert.True((player.position - before).magnitude < 3f);
        }

        [Fact]
        public void SelectedKinAreHighlightedUntilDeselected()
        {
            World.Editor();
            var kin = SpawnKin().Take(2).ToArray();
            C.HighlightObjects(new[] { kin[0] });
            // The true argument adds to the selection, so both Kin end up selected and
            // highlighted. Without it the selection is replaced, as the next call shows.
            C.HighlightObjects(new[] { kin[1] }, true);
            Assert.Equal(kin, C.selectedGameObjects);
            Assert.All(kin, k => Assert.Contains(k.GetComponents<Component>(), c => c.GetType().Name == "HighlightManager"));
            C.HighlightObjects(new[] { kin[1] });
            Assert.Equal(new[] { kin[1] }, C.selectedGameObjects);

            C.DeselectHighlights();
            Assert.Empty(C.selectedGameObjects);
        }

        [Fact]
        public void NextKinButtonCyclesThroughAllKinAndCentresTheCamera()
        {
            // Six hex digits of a new GUID give each run its own save name, and the finally block
            // deletes it even when an assertion fails.
            var save = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                LoadedGameWithKin(save);
                var all = KinInfo.AllKin.Select(k => k.gameObject).ToArray();
                var rts = Engine.MainCamera.GetComponent<RtsVoxelCamera>();
                // The button is clicked once more than there are Kin. With 3 Kin, the fourth click
                // (i = 3) expects all[3 % 3] = all[0], proving the button wraps round.
                for (int i = 0; i < all.Length + 1; i++)
                {
                    World.Click("Idle");
                    var expected = all[i % all.Length];
                    Assert.Equal(new[] { expected }, C.selectedGameObjects);
                    // Only x and z are compared, to three decimals, because the look-at height
                    // follows the ground, not the Kin.
                    Assert.Equal(expected.transform.position.x, rts.LookAt.x, 3);
                    Assert.Equal(expected.transform.position.z, rts.LookAt.z, 3);
                }
            }
            finally
            {
                Ui.DeleteSave(save);
            }
        }

        [Fact]
        public void TabTogglesChatAndF3TogglesTheWholeInterface()
        {
            World.Editor();
            var chat = Wiring.Get<GameObject>(C, "chatPanel");
            var ui = Wiring.Get<GameObject>(C, "userInterface");
            // Tab toggles the chat panel: the first press shows it, the second hides it, and the
            // third reopens it for the Escape check.
            Press(KeyCode.Tab);
            Assert.True(chat.activeSelf);
            Press(KeyCode.Tab);
            Assert.False(chat.activeSelf);
            Press(KeyCode.Tab);
            Press(KeyCode.Escape);
            Assert.False(chat.activeSelf);
            Assert.False(World.Go("Canvas", "GameMenu").activeSelf); // Esc closed the chat, not opened the menu
            // F3 hides the whole user interface object, and a second press shows it again.
            Press(KeyCode.F3);
            Assert.False(ui.activeSelf);
            Press(KeyCode.F3);
            Assert.True(ui.activeSelf);
        }

        [Fact]
        public void HoverReadoutNamesTheBlockUnderTheCursor()
        {
            World.Editor();
            var display = Object.FindObjectOfType<CurrentObjectDisplay>();
            var rts = Engine.MainCamera.GetComponent<RtsVoxelCamera>();
            rts.LookAt = World.Ground(1, 1).ToVector3();
            rts.Distance = 6;
            // A tilt of 89 looks almost straight down, so from a distance of 6 the cursor ray
            // meets the top of the chosen cell.
            rts.Tilt = 89;
            UnityPlayer.Frames(2);
            var text = display.GetComponentInChildren<Text>();
            var spot = World.Ground(1, 1) + Coordinate.Down;
            Engine.TerrainEntity[spot] = new Block(Play.Id("Brick2"));
            // The aim point is 0.9 up within the block's unit cell, so the ray under the cursor
            // hits this block. The readout is expected to show "Brick" for Brick2 and "Grass" for
            // Grass9.
            Aim(spot.ToVector3() + new Vector3(0.5f, 0.9f, 0.5f));
            // Twelve frames pass after the block and aim change before the readout is read.
            UnityPlayer.Frames(12);
            Assert.Equal("Brick", text.text);
            Assert.True(text.enabled);

            // A different block and offset must change the readout, not leave the first text in
            // place.
            Engine.TerrainEntity[spot] = new Block(Play.Id("Grass9"));
            Aim(spot.ToVector3() + new Vector3(0.3f, 0.9f, 0.3f));
            UnityPlayer.Frames(12);
            Assert.Equal("Grass", text.text);
        }

        [Fact]
        public void MinimapZoomStepsWithinItsLimits()
        {
            var save = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                Ui.LoadedGame(save); // the prefab editor hides the minimap
                var minimap = GameObject.Find("Minimap Camera").GetComponent<Camera>();
                // The minimap opens at 64 and one ZoomIn gives 48. Ten more clicks must stop at 16
                // and ten ZoomOut clicks at 128, so the extra clicks test both limits.
                Assert.Equal(64, minimap.orthographicSize);

                World.Click("ZoomIn");
                Assert.Equal(48, minimap.orthographicSize);
                for (int i = 0; i < 10; i++) World.Click("ZoomIn");
                Assert.Equal(16, minimap.orthographicSize);
                for (int i = 0; i < 10; i++) World.Click("ZoomOut");
                Assert.Equal(128, minimap.orthographicSize);
            }
            finally
            {
                Ui.DeleteSave(save);
            }
        }

        [Fact]
        public void KeyShortcutClicksItsButtonUnlessChatIsOpen()
        {
            var save = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                Ui.LoadedGame(save);
                // M clicks the Mine taskbar button, and a second M toggles it off, back to Normal
                // mode.
                Press(KeyCode.M);
                UnityPlayer.Frame();
                Assert.Equal(Assets.Code.Commands.Actions.ActionType.Mine, C.ActiveSelection.IconBehaviour.actionType);
                Press(KeyCode.M);
                UnityPlayer.Frame();
                Assert.Equal(InputMode.Normal, C.InputMode);

                // With chat open, M is not taken as a shortcut and the mode stays Normal. After
                // chat is closed, B opens the building taskbar.
                Press(KeyCode.Tab);
                Press(KeyCode.M);
                Assert.Equal(InputMode.Normal, C.InputMode);
                Press(KeyCode.Tab);
                Press(KeyCode.B);
                Assert.True(World.Go("Canvas", "BuildingTaskbar").activeSelf);
            }
            finally
            {
                Ui.DeleteSave(save);
            }
        }

        [Fact]
        public void FrozenSelectedAnimalTurnsWithQAndE()
        {
            World.Editor();
            Wiring.Set(Engine.DevConsole, "frozenAnimals", true); // the /freezeanimals cheat
            Assert.True(Engine.DevConsole.FrozenAnimals);
            var animal = new GameObject("Sheep");
            // The animal object stays inactive, so its components never update, and only its
            // RotationPoint child's rotation is read.
            animal.SetActive(false);
            animal.AddComponent<AnimalInfo>();
            var model = new GameObject("RotationPoint");
            model.transform.SetParent(animal.transform, false);
            // Assigning the selection directly, without a click, makes the animal the target of Q
            // and E.
            C.selectedGameObjects = new[] { animal };

            // Q for 10 frames must turn the model more than one degree positive, read through
            // Turn. E for twice as long must carry it past zero to below -1.
            Press(KeyCode.Q, 10);
            var turned = model.transform.eulerAngles.y;
            Assert.True(Turn(turned) > 1f);
            Press(KeyCode.E, 20);
            Assert.True(Turn(model.transform.eulerAngles.y) < -1f);
        }
    }
}
