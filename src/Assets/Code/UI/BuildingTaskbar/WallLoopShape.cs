/*
 * Lets the player drag out a rectangular loop of walls, wallHeight blocks tall, and then either
 * build it from BlockID blocks or, with Alt held, destroy the blocks inside it. Run is called
 * repeatedly and moves through the states Initialize, Placing, Dragging, Finalizing and Completed.
 * In Placing, a one-column placeholder follows the cursor, and the first click fixes start and
 * swaps the placeholder for four wall previews. In Dragging, end tracks the cursor at start's
 * height and the previews are resized to the perimeter sides of the start–end rectangle. The
 * second click finalizes, and the preview, resource check and terrain edits all read the same
 * start and end fields.
 */
using System.Collections.Generic;
using Assets.Code.Commands;
using Assets.Code.Entities;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Utility;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Assets.Code.UI.BuildingTaskbar
{
    public class WallLoopShape : ShapeController
    {
        /// <summary>
        /// First corner of the loop, fixed by the first click. While placing it is either the hit
        /// block itself (Alt) or the neighbouring cell across the hit face.
        /// </summary>
        private Coordinate start;
        /// <summary>
        /// Opposite corner, re-read on every Dragging call at start's Y, so the loop stays on one
        /// level.
        /// </summary>
        private Coordinate end;

        /// <summary>
        /// Block under the cursor and the face direction, both filled by GetBlockAtCursorCollider;
        /// adding dir to hit steps out of the hit block into the adjoining cell.
        /// </summary>
        private Coordinate hit;
        private Coordinate dir;

        /// <summary>
        /// Number of block layers in each wall; it sizes the previews, the resource total and the Y
        /// range that is filled or cleared.
        /// </summary>
        [SerializeField]
        private int wallHeight = 3;

        /// <summary>
        /// One-block-wide preview shown only while placing; it is destroyed once the first corner
        /// is chosen.
        /// </summary>
        private GameObject placeHolder;

        /// <summary>
        /// One preview object per perimeter side; UpdatePerimiter indexes it in the same order as
        /// the sides returned by GetPerimeterSides.
        /// </summary>
        private GameObject[] walls = new GameObject[4];

        public override void Run()
        {
            switch (state)
            {
                case ControllerState.Initialize:
                    // Empty parent for the wall previews, so that hiding or destroying it affects
                    // all of them at once.
                    shapeInstance = new GameObject("WallLoop");
                    shapeInstance.transform.SetParent(transform, false);
                    shapeInstance.transform.position = Vector3.zero;
                    placeHolder = SpawnPrefab();
                    placeHolder.transform.SetParent(transform, false);
                    // One block wide and deep and wallHeight tall, slightly enlarged by
                    // SCALE_OFFSET.
                    placeHolder.transform.localScale = new Vector3(1, wallHeight, 1) + SCALE_OFFSET;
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
                        if (HelperMethods.GetBlockAtCursorCollider(out this.hit, out this.dir, false, shapeInstance, placeHolder))
                        {
                            // We also trigger a flat plane on some control keys
                            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                            {
                                // Alt starts on the existing block, so the loop covers blocks to
                                // be deleted; turning the texture off marks the preview as a
                                // deletion.
                                start = hit;
                                ToggleMeshTexture(placeHolder, false);
                            }
                            else
                            {
                                // Without Alt the loop starts in the empty cell next to the hit
                                // face, where new blocks go.
                                start = this.hit + this.dir;
                                ToggleMeshTexture(placeHolder, true);
                            }

                            if (Input.GetMouseButtonDown(0))
                            {
                                // The first click fixes start; from here the four wall previews
                                // replace the single placeholder.
                                Destroy(placeHolder);

                                SpawnPerimeter();

                                state = ControllerState.Dragging;
                            }

                            // Move our visualization to represent the area we will create
                            placeHolder.transform.position = start.ToVector3() + (new Vector3(1, wallHeight, 1) / 2f);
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
                        this.end = HelperMethods.GetCoordinateAtY(start.Y);

                        // Coordinate.Zero is treated as no cursor position, so end is ignored and
                        // the previews keep their last size.
                        if (this.end != Coordinate.Zero)
                        {
                            // We also trigger a flat plane on some control keys
                            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                            {
                                // Deletion skips the emptiness and resource checks and only
                                // resizes the previews.
                                UpdatePerimiter();
                                ToggleMeshTexture(shapeInstance, false);

                                // Deletion
                                if (Input.GetMouseButtonDown(0))
                                {
                                    // The actual deletion happens on the next Run call, in
                                    // Finalizing.
                                    state = ControllerState.Finalizing;
                                }
                            }
                            else if (PerimeterEmpty())
                            {
                                // The previews only follow the cursor while every perimeter cell
                                // is empty; otherwise they stay at the last valid rectangle and
                                // clicks are ignored.
                                UpdatePerimiter();

                                // The preview is tinted by whether the inventory covers the loop,
                                // and a click is only accepted when it does.
                                bool good = HaveResources();
                                ToggleMeshTexture(shapeInstance, true);
                                ValidateColour(shapeInstance, good);

                                if (good && Input.GetMouseButtonDown(0))
                                {
                                    state = ControllerState.Finalizing;
                                }
                            }
                        }
                    }

                    break;
                case ControllerState.Finalizing:
                    // Alt is read again here, one Run call after the click, so the key state on
                    // this call decides between delete and build.
                    if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                    {
                        ProcessDelete();
                    }
                    else
                    {
                        UpdateTerrain();
                    }

                    // Destroying the parent also removes every wall preview under it.
                    Destroy(shapeInstance);
                    state = ControllerState.Completed;
                    break;
            }
        }

        /// <summary>
        /// Destroys every block in each perimeter side, from the side's base up through wallHeight
        /// layers, then reports each side as changed.
        /// </summary>
        private void ProcessDelete()
        {
            var sides = new CoordinateRange(start, end).GetPerimeterSides();

            foreach (var side in sides)
            {
                var min = side.Min;
                var max = side.Max;
                // The side's own Y extent is replaced by the wall height, e.g. min.Y 5 with
                // wallHeight 3 gives layers 5 to 7.
                max.Y = min.Y + wallHeight - 1;

                var it = new CubicIterator(min, max);
                foreach (var c in it)
                {
                    // Each cell is destroyed individually through the single-block destroy path.
                    DestroySingleShape.ProcessDestroyAt(c);
                }

                // Mark the perimiter as different and update the lightmap
                FinishedModifying(side, UpdateInfo.Delta);
            }
        }

        /// <summary>
        /// Creates the four yellow-highlighted previews under shapeInstance; they stay unsized
        /// until UpdatePerimiter runs, and they must exist before it indexes walls.
        /// </summary>
        private void SpawnPerimeter()
        {
            for (var i = 0; i < 4; i++)
            {
                walls[i] = SpawnPrefab();
                walls[i].transform.SetParent(shapeInstance.transform, false);
                walls[i].AddComponent<HighlightManager>().On(Color.yellow, "Highlight");
            }
        }

        /// <summary>
        /// Recomputes the perimeter sides from start and end, then scales and positions one preview
        /// per side.
        /// </summary>
        private void UpdatePerimiter()
        {
            CoordinateRange[] coordinateRanges = new CoordinateRange(start, end).GetPerimeterSides();

            // Resize and reposition all the walls
            for (int i = 0; i < coordinateRanges.Length; i++)
            {
                Coordinate min = coordinateRanges[i].Min;
                Coordinate size = coordinateRanges[i].Size;

                Vector3 scale = new Vector3(size.X, wallHeight, size.Z) + SCALE_OFFSET; // just a little bigger
                walls[i].transform.localScale = scale;

                // The box is centred over its cells, e.g. min (2,5,0), size (4,1,1), wallHeight 3
                // gives scale about (4,3,1) and centre about (4,6.5,0.5).
                Vector3 pos = min.ToVector3() + (scale / 2f);
                walls[i].transform.position = pos;
            }
        }

        /// <summary>
        /// Checks the global inventory for enough BlockID items. For example, start (0,0,0) and end
        /// (3,0,2) give size (4,1,3), so with wallHeight 3 the total is (4+3)*2*3 = 42.
        /// </summary>
        private bool HaveResources()
        {
            // The prefab editor never checks resources.
            if (Game.GameManager.GameMode == Game.GameMode.PrefabEditor) return true;

            var min = Coordinate.Min(start, end);
            var max = Coordinate.Max(start, end);
            var size = max - min + Coordinate.One;
            var total = (size.X + size.Z) * 2 * wallHeight;

            var resources = new ResourceRequirement[]
            {
                new ResourceRequirement(BlockID, total)
            };

            return Engine.GlobalInventory.HasResources(resources);
        }

        /// <summary>
        /// Returns false at the first perimeter cell that is not empty, and true if every cell is
        /// empty or there are none.
        /// </summary>
        private bool PerimeterEmpty()
        {
            var value = true;
            var coordinates = new CoordinateRange(start, end).GetPerimeter();
            foreach (var coordinate in coordinates)
            {
                var empty = Engine.TerrainEntity[coordinate].Empty;
                if (!empty)
                {
                    value = false;
                    break;
                }
            }

            return value;
        }

        /// <summary>
        /// Fills the empty cells of each perimeter side, from the side's base through wallHeight
        /// layers, then charges the inventory and reports changes side by side.
        /// </summary>
        protected override void UpdateTerrain()
        {
            CoordinateRange[] sides = new CoordinateRange(start, end).GetPerimeterSides();

            List<Coordinate> temp = new List<Coordinate>();

            foreach (CoordinateRange side in sides)
            {
                // The list is reused for every side; only its count is read, as the number of
                // blocks placed on that side.
                temp.Clear();
                Coordinate min = side.Min;
                Coordinate max = side.Max;
                max.Y = min.Y + wallHeight - 1;

                CubicIterator it = new CubicIterator(min, max);
                foreach (Coordinate c in it)
                {
                    // Only when not sitting on terrain, don't destroy the very bottom!
                    if (c.Y != 0 && Engine.InWorld(c))
                    {
                        // Occupied cells are left as they are and are not charged.
                        if (Engine.TerrainEntity[c].Empty)
                        {
                            ModifyTerrain(c, BlockID);

                            temp.Add(c);
                        }
                    }
                }

                // Update the drone allocator and global inventory.
                if (temp.Count > 0)
                {
                    // Only the blocks actually placed are taken, which can be fewer than the total
                    // HaveResources checked.
                    Engine.GlobalInventory.TakeItem(BlockID, temp.Count);

                    // The range uses the raised max, so the whole wall height is refreshed,
                    // flagged with the current BuildMode.
                    FinishedModifying(new CoordinateRange(min, max), (UpdateInfo.Delta | BuildMode));
                }
            }
        }
    }
}
