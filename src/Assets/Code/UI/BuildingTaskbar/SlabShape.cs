/*
 * Builds or deletes a rectangular box of blocks in two clicks. While Placing, a one-block preview
 * follows the cursor on the cell beside the hit face, or with Ctrl held on the hit cell itself in
 * the delete look; a left click moves to Dragging. In Dragging the far corner comes from the
 * cursor at the start's height, and the preview is stretched to the box. A click then deletes the
 * box or fills its empty cells, and the tool ends in Completed.
 */
using Assets.Code.BlockData;
using Assets.Code.Commands.World;
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Persistence;
using Assets.Code.TerrainGeneration;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Code.UI.BuildingTaskbar
{
    public class SlabShape : ShapeController
    {
        /// <summary>
        /// Fixed corner of the box, chosen while Placing and kept through Dragging.
        /// </summary>
        private Coordinate start;
        private Coordinate hit;
        private Coordinate dir;

        public SlabShape()
        {
        }

        public override void Run()
        {
            switch (State)
            {
                case ControllerState.Initialize:
                    shapeInstance = SpawnPrefab();
                    // 1.01 matches a one-cell box plus SCALE_OFFSET.
                    shapeInstance.transform.localScale = Vector3.one * 1.01f;
                    state = ControllerState.Placing;
                    break;
                case ControllerState.Placing:
                    // No interactions with mouse when hovering UI
                    if (EventSystem.current.IsPointerOverGameObject())
                    {
                        shapeInstance.SetActive(false);
                    }
                    else
                    {
                        shapeInstance.SetActive(true);
                        // When no block is under the cursor, start keeps its last value; a click
                        // still moves to Dragging.
                        if (HelperMethods.GetBlockAtCursorCollider(out this.hit, out this.dir, false, shapeInstance))
                        {
                            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                            {
                                ToggleMeshTexture(shapeInstance, false);
                                this.start = this.hit;
                            }
                            else
                            {
                                ToggleMeshTexture(shapeInstance, true);
                                // Without Ctrl the start is the empty cell in front of the hit
                                // face.
                                this.start = this.hit + this.dir;
                            }
                            // The half-block offset centres the one-cell preview on its cell.
                            shapeInstance.transform.position = this.start.ToVector3() + HelperMethods.HalfVector3;
                            this.shapeRange = new CoordinateRange(start, start);
                        }
                        if (Input.GetMouseButtonDown(0))
                        {
                            state = ControllerState.Dragging;
                        }
                    }
                    break;
                case ControllerState.Dragging:
                    // No interactions with mouse when hovering UI
                    if (EventSystem.current.IsPointerOverGameObject())
                    {
                        shapeInstance.SetActive(false);
                    }
                    else
                    {
                        shapeInstance.SetActive(true);
                        // The far corner uses the start's Y; a Coordinate.Zero result is treated
                        // as no usable point and skips this update.
                        Coordinate end = HelperMethods.GetCoordinateAtY(start.Y);
                        if (end != Coordinate.Zero)
                        {
                            bool output = false;
                            bool isDelete = false;
                            // Ctrl shows any box for deletion, without emptiness or resource
                            // checks.
                            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                            {
                                ToggleMeshTexture(shapeInstance, false);
                                output = true;
                                isDelete = true;
                            }
                            else if (RangeEmpty(start, end))
                            {
                                // When the box is not empty and Ctrl is up, output stays false, so
                                // the preview keeps its last shape and clicks are ignored.
                                ToggleMeshTexture(shapeInstance, true);
                                output = true;
                            }
                            if (output)
                            {
                                shapeRange = new CoordinateRange(start, end);
                                // The preview is scaled to the box and centred on it. For example,
                                // if Size is (3,1,3) with min (2,5,1), the centre is min plus
                                // (1.5,0.5,1.5).
                                var scale = shapeRange.Size;
                                shapeInstance.transform.localScale = scale.ToVector3() + SCALE_OFFSET;
                                var min = Coordinate.Min(start, end);
                                shapeInstance.transform.position = min.ToVector3() + (scale.ToVector3() / 2f);
                                // Delete needs no resources, so it skips the red tint; building
                                // requires HaveResources for the whole box.
                                bool canPlace = isDelete || HaveResources(start, end);
                                if (!isDelete) ValidateColour(shapeInstance, canPlace);
                                if (canPlace && Input.GetMouseButtonDown(0))
                                {
                                    if (isDelete) ProcessDelete();
                                    else Process();
                                    state = ControllerState.Completed;
                                }
                            }
                        }
                    }
                    break;
            }
        }

        private void ProcessDelete()
        {
            // Each cell goes through DestroySingleShape.ProcessDestroyAt, then one Delta update
            // covers the whole box.
            shapeRange.ForEach(DestroySingleShape.ProcessDestroyAt);
            FinishedModifying(shapeRange, UpdateInfo.Delta);
            Destroy(shapeInstance);
        }

        private void Process()
        {
            UpdateTerrain();
            Destroy(shapeInstance);
        }

        protected override void UpdateTerrain()
        {
            // Counts only the cells actually filled, so the inventory is charged for those and not
            // for the full volume checked earlier. For example, a 3x1x3 box with 2 cells already
            // filled costs 7.
            int used = 0;
            new CubicIterator(shapeRange.Min, shapeRange.Max).ForEach(c =>
            {
                // Cells at Y 0 and cells outside the world are never written.
                if (Engine.InWorld(c) && c.Y != 0)
                {
                    if (Engine.TerrainEntity[c].Empty)
                    {
                        ModifyTerrain(c, BlockID);
                        used++;
                    }
                }
            });
            // Nothing is taken or reported when every cell was already filled.
            if (used > 0)
            {
                Engine.GlobalInventory.TakeItem(BlockID, used);
                // The build mode flags are combined with Delta for this update.
                FinishedModifying(shapeRange, UpdateInfo.Delta | BuildMode);
            }

        }
    }
}
