/*
 * Lets the player mark a block area for mining through a per-frame state machine that Selector
 * drives through Run. Initialize spawns a yellow-highlighted marker. Placing snaps it to the block
 * under the cursor until a click fixes the start. Dragging stretches it across the plane at the
 * start's height and colours it by whether every block in range is solid. A second click on a
 * valid range calls Process, which queues one MineAction command per block with the work
 * allocator, and then marks the controller Completed. While the pointer is over UI, the marker is
 * hidden and the frame is skipped.
 */
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Pathfinding;
using Assets.Code.Persistence;
using Assets.Code.UI.BuildingTaskbar;
using Assets.Code.Utility;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Assets.Code.UI.Taskbar.Shapes
{
    public class MineShape : ShapeController
    {
        private Coordinate start;
        private Coordinate hit;
        private Coordinate dir;

        public override void Run()
        {
            switch (State)
            {
                case ControllerState.Initialize:
                    shapeInstance = SpawnPrefab();
                    // Scaled to 1.01, just around a single block.
                    shapeInstance.transform.localScale = Vector3.one*1.01f;
                    state = ControllerState.Placing;
                    break;
                case ControllerState.Placing:
                    if (EventSystem.current.IsPointerOverGameObject())
                    {
                        shapeInstance.SetActive(false);
                        return;
                    }

                    shapeInstance.SetActive(true);
                    // When no block is under the cursor, start and shapeRange keep their last
                    // values.
                    if (HelperMethods.GetBlockAtCursorCollider(out hit, out dir))
                    {

                        start = hit;
                        shapeInstance.transform.position = start.ToVector3() + HelperMethods.HalfVector3;
                        shapeRange = new CoordinateRange(start, start);
                    }

                    // GetMouseButtonDown is true only in the frame of the press, so this click is
                    // not reused to finish the drag on the next frame.
                    if (Input.GetMouseButtonDown(0))
                    {
                        state = ControllerState.Dragging;
                    }

                    break;
                case ControllerState.Dragging:
                    if (EventSystem.current.IsPointerOverGameObject())
                    {
                        shapeInstance.SetActive(false);
                        return;
                    }

                    shapeInstance.SetActive(true);

                    // A result equal to Coordinate.Zero counts as no hit and leaves the marker
                    // unchanged.
                    Coordinate offsetEnd = HelperMethods.GetCoordinateAtY(start.Y);

                    if (offsetEnd != Coordinate.Zero)
                    {
                        shapeRange = new CoordinateRange(start, offsetEnd);
                        if (RangeValid())
                        {
                            var scale = shapeRange.Size;

                            shapeInstance.transform.localScale = scale.ToVector3() + SCALE_OFFSET;
                            Coordinate min = Coordinate.Min(start, offsetEnd);
                            // Centres the marker at the minimum corner plus half the range size.
                            shapeInstance.transform.position = min.ToVector3() + scale.ToVector3()/2;

                            ValidateColour(shapeInstance, true);

                            if (Input.GetMouseButtonDown(0))
                            {
                                Process();
                                state = ControllerState.Completed;
                            }
                        }
                        else
                        {
                            ValidateColour(shapeInstance, false);
                        }
                    }

                    break;
                case ControllerState.Completed:

                    break;
            }
        }


        protected virtual bool RangeValid()
        {
            // Valid only when no coordinate in the range is empty terrain, so dragging over air
            // shows the invalid colour and ignores clicks.
            return shapeRange.All(s =>
            {
                var terrainEntity = Engine.TerrainEntity[s];
                return !terrainEntity.Empty;
            });
        }

        protected virtual void Process()
        {
            foreach (Coordinate coordinate in shapeRange)
            {
                // Each block gets its own command target, parented to this controller and placed
                // at the block's coordinate.
                GameObject bootStrapObject = Instantiate(Resources.Load<GameObject>("Command Target"));
                var action = bootStrapObject.AddComponent<MineAction>();
                bootStrapObject.transform.SetParent(transform);
                bootStrapObject.transform.position = coordinate.ToVector3();

                var workplace = bootStrapObject.AddComponent<WorkPlace>();
                AddSingleBlockWorkPlaces(workplace);

                var pc = bootStrapObject.GetComponent<PersistenceItems>();
                // Lists the WorkPlace as the component this object's PersistenceItems holds.
                pc.Components = new Component[]
                {
                    workplace
                };

                var c = new Command(action, bootStrapObject);
                Engine.WorkAllocator.AddCommand(c);

            }
        }

        private void AddSingleBlockWorkPlaces(WorkPlace wp)
        {
            // Every offset between -One and One is added as a work location, except Zero (the
            // block itself) and Coordinate.Up.
            var offsets = new CubicIterator(
               -Coordinate.One,
               Coordinate.One
            );

            foreach (var offset in offsets)
            {
                if (offset == Coordinate.Zero || offset == Coordinate.Up)
                {
                    continue;
                }
                wp.AddLocation(offset);
            }
        }

        protected override GameObject SpawnPrefab()
        {
            var selectorInstance = Instantiate(shapePrefab);
            selectorInstance.AddComponent<HighlightManager>().On(Color.yellow, "Highlight");
            return selectorInstance;
        }

        /// <summary>
        /// Left empty: marking blocks for mining does not change terrain here.
        /// </summary>
        protected override void UpdateTerrain()
        {
        }

    }
}
