using System.Linq;
using Assets.Code.UI;
using Assets.Code.UI.BuildingTaskbar;
using Assets.Code.Utility;
using Host;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Tests.Building
{
    /// <summary>Helpers of the building-tool tests: the camera over the editor world, the mouse on a block, the taskbars' buttons.</summary>
    public static class Tool
    {
        /// <summary>The prefab editor's world with the camera looking straight down on it.</summary>
        public static void Editor()
        {
            // Looks nearly straight down (tilt 89) on ground (4, 4), inside the flat x 2..6, z
            // 3..6 area the tests use. The three frames let the camera move there.
            World.Editor();
            var rts = Engine.MainCamera.GetComponent<RtsVoxelCamera>();
            rts.LookAt = World.Ground(4, 4).ToVector3();
            rts.Tilt = 89;
            rts.Distance = 14;
            UnityPlayer.Frames(3);
        }

        /// <summary>Turns the camera: looking along +z turned by rotation degrees, tilted down by tilt.</summary>
        public static void View(Vector3 lookAt, float rotation, float tilt, float distance)
        {
            var rts = Engine.MainCamera.GetComponent<RtsVoxelCamera>();
            // With no height offset the camera centres exactly on lookAt.
            rts.LookAtHeightOffset = 0;
            rts.LookAt = lookAt;
            rts.Rotation = rotation;
            rts.Tilt = tilt;
            rts.Distance = distance;
            UnityPlayer.Frames(3);
        }

        /// <summary>Points the mouse at a place in the world.</summary>
        public static void Aim(Vector3 at)
        {
            Input.mousePosition = Camera.main.WorldToScreenPoint(at);
        }

        /// <summary>Points the mouse at the top face of a block.</summary>
        public static void AimTop(Coordinate block)
        {
            // The y of 0.99 puts the point just under the top face, so the ray from above hits
            // this block and not the one over it.
            Aim(block.ToVector3() + new Vector3(0.5f, 0.99f, 0.5f));
        }

        /// <summary>Points the mouse at the middle of a cell (the layer a drag is on).</summary>
        public static void AimCell(Coordinate cell)
        {
            // The centre of the cell, on the layer the drag is on.
            Aim(cell.ToVector3() + new Vector3(0.5f, 0.5f, 0.5f));
        }

        /// <summary>Clicks where the mouse is, then runs a few frames.</summary>
        public static void Click(int frames = 3)
        {
            // One frame with the new mouse position runs before the button goes down.
            UnityPlayer.Frame();
            UnityPlayer.PressKey(KeyCode.Mouse0);
            UnityPlayer.Frames(frames);
        }

        public static void Press(KeyCode key, int frames = 2)
        {
            UnityPlayer.PressKey(key);
            UnityPlayer.Frames(frames);
        }

        /// <summary>
        /// Invokes the button held in the owner's field of that name.
        /// </summary>
        public static void Tap(Component owner, string field)
        {
            Wiring.Get<Button>(owner, field).onClick.Invoke();
        }

        /// <summary>Opens the building taskbar with the scene's Build button.</summary>
        public static BuildingTaskbar OpenBuilding()
        {
            GameObject.Find("Build").GetComponent<Button>().onClick.Invoke();
            UnityPlayer.Frames(2);
            return Object.FindObjectOfType<BuildingTaskbar>();
        }

        /// <summary>Picks an inventory icon of the building taskbar (and a shape button, if given).</summary>
        public static void Pick(BuildingTaskbar bar, string block, string shapeButton = null)
        {
            // First throws if the taskbar has no icon of that name.
            var icon = Wiring.Get<Transform>(bar, "inventoryParent").Cast<Transform>().First(t => t.name == block);
            icon.GetComponent<Button>().onClick.Invoke();
            if (shapeButton != null) Tap(bar, shapeButton);
            UnityPlayer.Frames(3);
        }

        /// <summary>The colour of the ghost previewing a block shape (red: it cannot go there).</summary>
        public static Color Ghost()
        {
            // Needs an active ghost in the scene; Find returns null otherwise and the call throws.
            return GameObject.Find("ShapeGhost(Clone)").GetComponent<MeshRenderer>().material.color;
        }

        public static ushort At(Coordinate c)
        {
            return Engine.TerrainEntity[c].ID;
        }

        public static int Count(string item)
        {
            return Engine.GlobalInventory.ItemCount(item);
        }
    }
}
