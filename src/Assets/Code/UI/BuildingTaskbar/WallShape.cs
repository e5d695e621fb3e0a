/*
 * Lets the player build a single straight wall, wallHeight blocks tall, or delete one with Alt
 * held. Run is called repeatedly: Initialize spawns one preview prefab, and Placing moves it as a
 * column under the cursor. The first valid click fixes start, and Dragging stretches the preview
 * along whichever of X or Z the cursor has moved further on. A second click builds or deletes
 * immediately and sets Completed. PlaceShape stores the shared shapeRange, which the later build
 * and delete steps read.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Assets.Code.Game;
using Assets.Code.Utility;
using Assets.Code.Entities;
using Assets.Code.Library;
using Assets.Code.Commands;

namespace Assets.Code.UI.BuildingTaskbar
{
    public class WallShape : ShapeController
    {
        /// <summary>
        /// Wall base, either the hit block (Alt) or the adjoining empty cell, fixed by the first
        /// click.
        /// </summary>
        private Coordinate start;

        private Coordinate hit;
        private Coordinate dir;

        /// <summary>
        /// Number of block layers; end is always raised by wallHeight - 1 above start's Y.
        /// </summary>
        [SerializeField]
        private int wallHeight = 3;

        public override void Run()
        {
            switch (state)
            {
                case ControllerState.Initialize:
                    // A single prefab is scaled to cover the whole wall range.
                    shapeInstance = SpawnPrefab();
                    state = ControllerState.Placing;
                    break;
                case ControllerState.Placing:
                    // Are we over ui or not hitting terrain - nothing to do this frame
                    if (EventSystem.current.IsPointerOverGameObject())
                    {
                        // Only happens when we click a UI element
                        shapeInstance.SetActive(false);
                    }
                    else
                    {
                        shapeInstance.SetActive(true);

                        // Our current shape could affect what we have selected
                        if (HelperMethods.GetBlockAtCursorCollider(out this.hit, out this.dir, false, shapeInstance))
                        {
                            // Set only when the preview was placed on this call, so a click cannot
                            // start dragging from an invalid spot.
                            bool want = false;

                            // We also trigger a flat plane on some control keys
                            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                            {
                                ToggleMeshTexture(shapeInstance, false);

                                this.start = hit;
                                // The column runs from start up through wallHeight layers, e.g.
                                // start Y 4 with height 3 gives end Y 6.
                                Coordinate end = start + new Coordinate(0, wallHeight - 1, 0);
                                PlaceShape(end);

                                want = true;
                            }
                            else
                            {
                                ToggleMeshTexture(shapeInstance, true);

                                this.start = this.hit + this.dir;

                                Coordinate end = start + new Coordinate(0, wallHeight - 1, 0);
                                // A build preview only moves when the column is empty and
                                // affordable; otherwise it keeps its last position and clicks are
                                // ignored.
                                if (HaveResources(start, end) && RangeEmpty(start, end))
                                {
                                    PlaceShape(end);
                                    want = true;
                                }
                            }

                            if (want && Input.GetMouseButtonDown(0))
                            {
                                // start stays fixed from here on.
                                state = ControllerState.Dragging;
                            }
                        }
                    }
                    break;
                case ControllerState.Dragging:
                    // Are we over ui or not hitting terrain - no update
                    if (EventSystem.current.IsPointerOverGameObject())
                    {
                        // Only happens when we click a UI element
                        shapeInstance.SetActive(false);
                    }
                    else
                    {
                        shapeInstance.SetActive(true);

                        // Current position of the start - either our hit or our hit + dir
                        var end = HelperMethods.GetCoordinateAtY(start.Y);

                        // Coordinate.Zero is treated as no cursor position, so nothing updates on
                        // this call.
                        if (end != Coordinate.Zero)
                        {
                            Coordinate diff = end - start;

                            // The wall is snapped to the axis with the larger offset, e.g. start
                            // (0,1,0) and cursor (5,1,2) give diff (5,0,2), so Z is locked and end
                            // becomes (5,1,0); a tie locks X.
                            if (Mathf.Abs(diff.X) > Mathf.Abs(diff.Z))
                            {
                                end.Z = start.Z;
                            }
                            else
                            {
                                end.X = start.X;
                            }

                            // Raises end to the top layer, e.g. (5,1,0) becomes (5,3,0) with
                            // wallHeight 3.
                            end += new Coordinate(0, wallHeight - 1, 0);

                            // We also trigger a flat plane on some control keys
                            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                            {
                                PlaceShape(end);
                                ToggleMeshTexture(shapeInstance, false);

                                // Deletion
                                if (Input.GetMouseButtonDown(0))
                                {
                                    // Deletion finishes here and goes straight to Completed,
                                    // without a separate finalizing state.
                                    ProcessDelete();
                                    state = ControllerState.Completed;
                                }
                            }
                            else
                            {
                                // If any cell in the new range is occupied, the preview stays at
                                // its last valid shape and the click is ignored.
                                if (RangeEmpty(start, end))
                                {
                                    PlaceShape(end);

                                    bool good = HaveResources(start, end);
                                    ToggleMeshTexture(shapeInstance, true);
                                    ValidateColour(shapeInstance, good);

                                    if (good && Input.GetMouseButtonDown(0))
                                    {
                                        // Builds and removes the preview in the same call, then
                                        // finishes.
                                        Process();
                                        state = ControllerState.Completed;
                                    }
                                }
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Stores shapeRange for Process and ProcessDelete, so it must run with the final end
        /// before either of them. The preview is centred on the range, e.g. min (0,1,0) and size
        /// (6,3,1) give position (3,2.5,0.5).
        /// </summary>
        private void PlaceShape(Coordinate end)
        {
            shapeRange = new CoordinateRange(start, end);
            Coordinate size = shapeRange.Size;
            shapeInstance.transform.localScale = size.ToVector3() + SCALE_OFFSET;

            Coordinate min = Coordinate.Min(start, end);
            shapeInstance.transform.position = min.ToVector3() + (size.ToVector3() / 2.0f);
        }

        private void Process()
        {
            UpdateTerrain();
            Destroy(shapeInstance);
        }

        private void ProcessDelete()
        {
            // Every cell in the stored range is destroyed, including the bottom layer.
            shapeRange.ForEach(DestroySingleShape.ProcessDestroyAt);

            // Mark the perimiter as different and update the lightmap
            FinishedModifying(shapeRange, UpdateInfo.Delta);

            // The preview is removed once the terrain change has been reported.
            Destroy(shapeInstance);
        }

        /// <summary>
        /// Fills only the empty in-world cells of shapeRange above Y 0 and counts them; inventory
        /// is charged and the range reported only if at least one block was placed.
        /// </summary>
        protected override void UpdateTerrain()
        {
            int used = 0;

            shapeRange.ForEach(c =>
            {
                // Only when not sitting on terrain, don't destroy the very bottom!
                if (Engine.InWorld(c) && c.Y != 0)
                {
                    if (Engine.TerrainEntity[c].Empty)
                    {
                        ModifyTerrain(c, BlockID);
                        used++;
                    }
                }
            });

            if (used > 0)
            {
                // Charges the count actually placed, which can be below the amount HaveResources
                // checked.
                Engine.GlobalInventory.TakeItem(BlockID, used);

                FinishedModifying(shapeRange, UpdateInfo.Delta | BuildMode);
            }
        }
    }
}
