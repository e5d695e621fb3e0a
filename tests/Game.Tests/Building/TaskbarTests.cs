/*
 * Drives the main taskbar in the editor world, a settled colony and a loaded save. It covers
 * designation icons switching the controls' active selection, the seed list and a seed's shape
 * panel, planting a seed for a farmer, the designs taskbar, a single Mine click creating one work
 * command, and the prefab editor's world and icons. Most tests invoke a button's onClick directly
 * and then advance a frame before reading state. Checks go through the controls' InputMode and
 * ActiveSelection, the work allocator's commands, the global stock and which panels are active.
 */
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Commands.Actions;
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.Plants;
using Assets.Code.UI;
using Assets.Code.UI.Taskbar;
using Assets.Code.Utility;
using Game.Tests.Work;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.Building.Play;

namespace Game.Tests.Building
{
    [Collection("Player")]
    public class TaskbarTests
    {
        /// <summary>
        /// GameObject.Find sees only active objects, so this works only while MasterIconPanel is
        /// shown. Transform.Find also reaches inactive icons.
        /// </summary>
        static Button Icon(string name)
        {
            return GameObject.Find("MasterIconPanel").transform.Find(name).GetComponent<Button>();
        }

        [Fact]
        public void TaskbarIconsStartAndStopTheirDesignation()
        {
            World.Editor();
            var controls = Assets.Code.UI.Controls.Instance;
            Icon("Mine").onClick.Invoke();
            UnityPlayer.Frame();
            Assert.Equal(ActionType.Mine, controls.ActiveSelection.IconBehaviour.actionType);
            // A designation icon puts the controls into Add mode.
            Assert.Equal(InputMode.Add, controls.InputMode);

            Icon("Cancel").onClick.Invoke();
            UnityPlayer.Frame();
            Assert.Equal(ActionType.Erase, controls.ActiveSelection.IconBehaviour.actionType);
            Icon("FarmingZone").onClick.Invoke();
            UnityPlayer.Frame();
            Assert.Equal(ActionType.Till, controls.ActiveSelection.IconBehaviour.actionType);

            // Clicking the active icon again ends the designation: Normal mode, no selection, and
            // the taskbar back at home.
            Icon("FarmingZone").onClick.Invoke();
            UnityPlayer.Frame();
            Assert.Equal(InputMode.Normal, controls.InputMode);
            Assert.Null(controls.ActiveSelection);
            Assert.True(TaskbarManager.Instance.AtHome);
        }

        [Fact]
        public void SeedIconListsTheSeedsHeldAndASeedOpensItsPanel()
        {
            World.Editor();
            World.Click("Seed");
            var panel = GameObject.Find("TaskBar").transform.Find("IconPanel(Clone)");
            Assert.Contains(panel.Find("IconPanelScrollable(Clone)").Find("Content").Cast<Transform>(), t => t.name == "Carrot Seed");
            // GameObject.Find returns null here, so the master panel is no longer active once the
            // seed list opens.
            Assert.False(GameObject.Find("MasterIconPanel") != null);

            World.Click("Carrot Seed");
            // The newest child of TaskBar is taken as the seed's panel.
            var seedPanel = GameObject.Find("TaskBar").transform.Cast<Transform>().Last();
            Assert.True(seedPanel.Find("Slab").gameObject.activeSelf);
            Assert.False(seedPanel.Find("Wall").gameObject.activeSelf);
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void ASeedsIconPlantsOnTilledDirtAndAKinPlantsIt()
        {
            World.Colony();
            // One settled kin, given the crop-farming work type.
            var kin = Colony.Settle(1)[0];
            Colony.Allocate(kin, KinInfo.WorkType.FarmingCrops, null);
            // World.Ground gives the first cell above the ground, so one cell down is the top
            // ground block.
            var soil = World.Ground(-8, 2) + Coordinate.Down;
            Build(UpdateInfo.None, Id("Tilled Dirt"), soil); // as a hoe tills it
            var seeds = World.Stock("Carrot Seed");
            Tool.View(soil.ToVector3(), 0, 89, 14);

            // the seed's icon and a click on the tilled block: a seed taken for the cell above it, where the farmer plants it
            World.Click("Seed");
            World.Click("Carrot Seed");
            Tool.AimTop(soil);
            Tool.Click();
            // The click takes one seed from stock straight away, before any planting.
            Assert.Equal(seeds - 1, World.Stock("Carrot Seed"));
            // Game time runs twenty times faster, so the farmer's walk and planting fit within the
            // wait.
            Time.timeScale = 20f;
            Assert.True(World.Until(() => PlantMasterController.Instance.GetPlantAt(soil + Coordinate.Up) != null, 1500));
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void DesignsIconOpensTheDesignsTaskbar()
        {
            // A six-character GUID suffix keeps the save name apart from existing saves. The
            // finally block deletes it even when an assertion fails.
            var save = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                Ui.LoadedGame(save);
                World.Click("Designs");
                Assert.True(World.Go("Canvas", "DesignTaskbar").activeSelf);
                Assert.False(World.Go("Canvas", "TaskBar").activeSelf);
                Assert.Empty(World.Errors);
            }
            finally
            {
                Ui.DeleteSave(save);
            }
        }

        [Fact]
        public void MineDesignationOnAGroundBlockCreatesWorkThere()
        {
            World.Editor();
            var controls = Assets.Code.UI.Controls.Instance;
            var rts = Engine.MainCamera.GetComponent<RtsVoxelCamera>();
            // The top ground block at (2,2). The camera looks almost straight down at it from a
            // distance of 10, and three frames let the camera settle.
            var a = World.Ground(2, 2) + Coordinate.Down;
            rts.LookAt = a.ToVector3();
            rts.Tilt = 89;
            rts.Distance = 10;
            UnityPlayer.Frames(3);
            var before = Engine.WorkAllocator.Commands.Count;
            Icon("Mine").onClick.Invoke();
            UnityPlayer.Frame();

            // One click: the stand-in's mouse cannot be dragged (GetMouseButtonDown holds while pressed).
            Input.mousePosition = controls.CurrentCamera.WorldToScreenPoint(a.ToVector3() + new Vector3(0.5f, 0.95f, 0.5f));
            UnityPlayer.PressKey(KeyCode.Mouse0);
            UnityPlayer.Frames(5);

            // Exactly one new command, targeting the clicked block.
            Assert.Equal(before + 1, Engine.WorkAllocator.Commands.Count);
            var target = Engine.WorkAllocator.Commands.Last().TargetObject;
            Assert.Equal(a, target.transform.position.ToCoordinate());
            // The designation stays active after the click.
            Assert.Equal(ActionType.Mine, controls.ActiveSelection.IconBehaviour.actionType);
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void PrefabEditorIsASmallSunlitWorldWithDesignButtons()
        {
            World.Editor();
            Assert.Equal(GameMode.PrefabEditor, GameManager.GameMode);
            Assert.Equal(WorldSize.PrefabEditor, Engine.ChunkManager.WorldSize);
            // Four chunks make the editor's small world.
            Assert.Equal(4, Engine.ChunkManager.Chunks.Length);
            // its world is a flat floor at y 0, the height designs are saved and placed from
            for (int x = -32; x < 32; x += 5)
                for (int z = -32; z < 32; z += 5)
                    Assert.Equal(C(x, 0, z), World.Ground(x, z) - Coordinate.Up);
            var icons = GameObject.Find("MasterIconPanel").transform;
            // Only the design buttons New, Load and Save are shown. Colony icons such as Mine are
            // hidden.
            Assert.True(new[] { "New", "Load", "Save" }.All(n => icons.Find(n).gameObject.activeSelf));
            Assert.True(new[] { "Designs", "Idle", "Mine", "Inventory" }.All(n => !icons.Find(n).gameObject.activeSelf));
            Assert.Equal(12, Object.FindObjectOfType<TOD_Sky>().Cycle.Hour, 1);
            UnityPlayer.Frames(100);
            // The hour stays at 12 after 100 frames, so the editor's sun does not move. Both
            // checks use one-decimal precision.
            Assert.Equal(12, Object.FindObjectOfType<TOD_Sky>().Cycle.Hour, 1);

            // The confirm dialog is read through Wiring.Get before NewDesign, so the same object
            // can be checked for being shown and then hidden.
            var confirm = Wiring.Get<GameObject>(TaskbarManager.Instance, "newDesignConfirmDialog");
            TaskbarManager.Instance.NewDesign();
            Assert.True(confirm.activeSelf);
            confirm.transform.Find("YesButton").GetComponent<Button>().onClick.Invoke();
            Assert.False(confirm.activeSelf);
            Assert.Empty(World.Errors);
        }
    }
}
