/*
 * Runs one build tool that places a new object prefab or moves an existing one, driven by repeated
 * calls to Run. Initialize spawns a stripped-down preview copy of the prefab. Placing snaps the
 * preview to the cursor, rotates it in 90-degree steps, tints it by ValidatePlaceholder and moves
 * to Finalizing on a valid left click. Finalizing creates the object through a network request or,
 * in edit mode, moves the edited object; it then destroys the preview and ends in Completed. The
 * rotation field is the target angle, and the RotateOverTime coroutine turns rotationPoint towards
 * it frame by frame.
 */
using Assets.Code.BlockData;
using Assets.Code.Commands.World;
using Assets.Code.Entities;
using Assets.Code.Forge;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Persistence;
using Assets.Code.TerrainGeneration;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using BeardedManStudios.Network;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Code.UI.BuildingTaskbar
{
    public class ObjectSingleShape : ShapeController
    {
        /// <summary>
        /// Target yaw in degrees; Rotate keeps it at 0, 90, 180 or 270.
        /// </summary>
        protected int rotation = 0;
        private Transform rotationPoint;
        private EntityVolume entityVolume;
        protected ObjectDetails objectDetails;
        protected Coordinate position;

        private GameObject editedGO;
        /// <summary>
        /// Set only by the Init overload that takes an edited object; nothing in this class clears
        /// it again.
        /// </summary>
        private bool editMode;

        /// <summary>
        /// Degrees per second for the preview turn; at 60 fps that is 10 degrees a frame, so a
        /// 90-degree turn takes 9 frames.
        /// </summary>
        const float TURN_SPEED = 600.0f;
        /// <summary>
        /// Guards against starting a second RotateOverTime while one is running.
        /// </summary>
        bool turning;

        public ObjectSingleShape()
        {

        }

        /// <summary>
        /// Switches the controller into moving editedGO rather than creating a new object. The
        /// edited object's EntityVolume is disabled for the rest of the edit.
        /// </summary>
        public void Init(ushort blockID, GameObject editedGO)
        {
            this.blockID = blockID;
            this.editedGO = editedGO;
            editMode = true;
            var ev = editedGO.GetComponent<EntityVolume>();
            if (ev != null)
            {
                ev.enabled = false;
            }
            
        }

        override public void Run()
        {
            switch (state)
            {
                case ControllerState.Initialize:
                    SpawnObject();
                    if (shapeInstance != null)
                    {
                        state = ControllerState.Placing;
                    }
                    break;
                case ControllerState.Placing:
                    // No interactions with mouse when hovering UI
                    if (EventSystem.current.IsPointerOverGameObject())
                    {
                        if (shapeInstance != null)
                        {
                            shapeInstance.SetActive(false);
                        }
                    }
                    else
                    {
                        // Hovering over UI only hides the preview, so clicks on UI elements never
                        // place anything.
                        shapeInstance.SetActive(true);
                        Coordinate hit;
                        Coordinate dir;
                        bool valid = false;
                        if (editMode)
                        {
                            // In edit mode the edited object is handed to the cursor query
                            // alongside the preview.
                            valid = HelperMethods.GetBlockAtCursorCollider(out hit, out dir, false, editedGO, shapeInstance);
                        }
                        else
                        {
                            valid = HelperMethods.GetBlockAtCursorCollider(out hit, out dir, false, shapeInstance);
                        }
                        if (valid)
                        {
                            position = ComputePosition(hit, dir);
                            shapeInstance.transform.position = position.ToVector3();

                            Rotate();

                            // The placeholder is checked twice per frame, once here for the tint
                            // and again on click, so placement uses the state at the moment of the
                            // click.
                            ValidateColour(shapeInstance, ValidatePlaceholder());
                            if (Input.GetMouseButtonDown(0))
                            {
                                if (ValidatePlaceholder())
                                {
                                    state = ControllerState.Finalizing;
                                }
                            }
                        }
                    }
                    break;
                case ControllerState.Finalizing:
                    if (editMode)
                    {
                        if (Game.GameManager.GameMode == GameMode.PrefabEditor)
                        {
                            // In the prefab editor the edited object is moved and turned locally,
                            // with no network or inventory step.
                            editedGO.transform.position = position.ToVector3();
                            HelperMethods.Rotate(editedGO, rotation);
                        }
                        else
                        {
                            FinalizeEditObject();
                        }

                    }
                    else
                    {
                        CreateObject(position);
                    }
                    // The preview is destroyed whichever branch ran, and Completed is final.
                    Destroy(shapeInstance);
                    state = ControllerState.Completed;
                    break;
            }
        }

        protected virtual void FinalizeEditObject()
        {
            // A networked child with a non-zero id means the object is moved through the networked
            // helper. Otherwise the move is requested from the static object manager by its
            // Identifier ID.
            var sprite = editedGO.GetComponentsInChildren<SimpleNetworkedMonoBehavior>(true).FirstOrDefault(s => s.NetworkedId != 0);
            if (sprite != null)
            {
                NetworkedInstanceHelper.Instance.MoveObject(sprite.NetworkedId, position.ToVector3(), rotation);
            }
            else
            {
                StaticObjectManager.Instance.RequestObjectUpdate(editedGO.GetComponent<Identifier>().ID, position.ToVector3(), rotation);
            }
        }

        protected virtual Coordinate ComputePosition(Coordinate pos, Coordinate dir)
        {
            // The cell next to the hit face; for example, hit (3,0,5) with dir (0,1,0) gives
            // (3,1,5).
            var final = pos + dir;
            return final;
        }

        private void Rotate()
        {
            // Q turns left and wraps below 0 to 270, so 0 becomes 270; E or right click turns
            // right and wraps 360 back to 0.
            if (Input.GetKeyDown(KeyCode.Q))
            {
                rotation -= 90;
                if (rotation < 0)
                {
                    rotation = 270;
                }
                RotateChild();
            }
            if (Input.GetKeyDown(KeyCode.E) || Input.GetMouseButtonDown(1))
            {
                rotation += 90;
                if (rotation >= 360)
                {
                    rotation = 0;
                }
                RotateChild();
            }
        }

        protected virtual void CreateObject(Coordinate pos)
        {
            // The request carries the current target rotation, not the preview's possibly still
            // turning angle.
            NetworkedInstanceHelper.Instance.RequestCreateObject(blockID, pos, rotation);
            // Outside the prefab editor each placement costs exactly one item of this block.
            if (Game.GameManager.GameMode != GameMode.PrefabEditor)
            {

                Engine.GlobalInventory.TakeItem(BlockID, 1);
            }
        }

        protected virtual bool ValidatePlaceholder()
        {
            // A preview without an EntityVolume is always valid.
            if (entityVolume == null) return true;

            // Collider cells are deduplicated so each cell is checked once and Contains below is a
            // set lookup.
            var colliders = new HashSet<Coordinate>(entityVolume.ComputeColliderCoords());

            // Check that all blocks are not terrain
            // Check that all blocks are not reserved.
            var check = true;
            // Any occupied terrain or reserved cell rejects the placement.
            foreach (var c in colliders)
            {
                if ((!Engine.TerrainEntity[c].Empty) || BlockReserve.Instance.IsReserved(c))
                {
                    check = false;
                    break;
                }
            }
            // Check the ground too.
            if (check)
            {
                // The ground test runs when PlacedOnGround is set, or when the preview has no
                // ObjectDetails.
                if (objectDetails == null || objectDetails.PlacedOnGround)
                {
                    Coordinate.GetMinMax(colliders, out var min, out var max);
                    // The checked row is one block below the lowest collider layer and spans the
                    // footprint's bounding box in X and Z.
                    var start = new Coordinate(min.X, min.Y - 1, min.Z);
                    var end = new Coordinate(max.X, min.Y - 1, max.Z);
                    var groundCheck = new CubicIterator(start, end);
                    foreach (var c in groundCheck)
                    {
                        // Cells of the bounding box that have no collider cell directly above them
                        // are skipped. For an L-shaped footprint this means only cells under the L
                        // need support.
                        if (colliders.Contains(c + Coordinate.Up))
                        {
                            // Support means solid terrain or a reservation; an empty, unreserved
                            // cell under the object rejects it.
                            if (Engine.TerrainEntity[c].Empty && !BlockReserve.Instance.IsReserved(c))
                            {
                                check = false;
                                break;
                            }
                        }
                    }
                }
            }

            return check;
        }

        private void OnDrawGizmos()
        {
            if (entityVolume == null) return;
            Gizmos.color = Color.magenta;
            var positions = entityVolume.ComputeColliderCoords().GetEnumerator();
            while (positions.MoveNext())
            {
                var c = positions.Current;
                // Offsetting by half a block centres each wire cube on its cell.
                Gizmos.DrawWireCube(c.ToVector3() + HelperMethods.HalfVector3, Vector3.one);
            }
        }

        private void RotateChild()
        {
            // Presses made during a turn still change rotation, and the running coroutine reads
            // rotation every frame, so it steers to the latest target.
            if (!turning)
            {
                StartCoroutine(RotateOverTime());
            }
        }

        IEnumerator RotateOverTime()
        {
            turning = true;
            // The frame time is taken once and reused for every step of this turn; 1/60 is used
            // when it reads zero.
            var t = Time.deltaTime;
            if (t == 0f)
            {
                t = 1f / 60f;
            }
            var deg = rotationPoint.rotation.eulerAngles.y % 360f;
            if (deg < 0f)
            {
                deg += 360f;
            }
            // Loops until the normalised yaw is approximately equal to the target.
            while (!Mathf.Approximately(deg, rotation))
            {
                var distance = rotation - rotationPoint.rotation.eulerAngles.y;
                var dir = distance >= 0f ? 1 : -1;
                // Flipping the direction when the gap exceeds 180 degrees takes the short way
                // round. Example: target 270 at yaw 0 gives distance 270, so the turn goes
                // negative; the yaw then reads 350 and the distance becomes -80.
                if (distance > 180f || distance < -180f)
                {
                    dir = -dir;
                }
                var dt = dir * t * TURN_SPEED;
                // The step is clamped to the remaining distance so the turn lands on the target
                // instead of overshooting.
                if (Mathf.Abs(dt) > Mathf.Abs(distance))
                {
                    dt = distance;
                }
                // The turn is around the vertical axis through the preview's position plus half a
                // block.
                rotationPoint.RotateAround(shapeInstance.transform.position + HelperMethods.HalfVector3, Vector3.up, dt);
                deg = rotationPoint.rotation.eulerAngles.y % 360f;
                if (deg < 0f)
                {
                    deg += 360f;
                }
                yield return null;
            }
            turning = false;
        }

        private void SpawnObject()
        {
            shapeInstance = SpawnObjectInstance();
            // A missing prefab has already set Completed, so Run's Initialize case does not
            // advance to Placing.
            if(shapeInstance == null) return;
            // false keeps the prefab's local pose relative to this controller instead of
            // preserving its world position.
            shapeInstance.transform.SetParent(transform, false);

            rotationPoint = shapeInstance.FindRotationPoint();
            entityVolume = shapeInstance.GetComponent<EntityVolume>();
            objectDetails = shapeInstance.GetComponent<ObjectDetails>();
            var hm = shapeInstance.AddComponent<HighlightManager>();
            hm.On(Color.yellow, "Highlight");            
        }

        protected GameObject SpawnObjectInstance()
        {
            // Load prefab from store
            var prefab = Engine.ObjectManager.GetPrefab(new Block(BlockID));
            if (prefab == null)
            {
                state = ControllerState.Completed;
                return null;
            }
            var instantiatedGO = Instantiate(prefab);
            RemoveComponents(instantiatedGO);
            // The tag is applied to the root preview object only.
            instantiatedGO.tag = "SelectionChild";
            return instantiatedGO;
        }

        private static void RemoveComponents(GameObject go)
        {
            // ObjectDetails and BoxCollider are the component types passed here; SpawnObject and
            // ObjectSingleInsetShape.GetBlocks read both from the preview afterwards.
            Engine.ConvertToDummyObject(go, typeof(ObjectDetails), typeof(BoxCollider));
        }

        /// <summary>
        /// Object placement goes through network requests and inventory calls, so there is no
        /// terrain to write here.
        /// </summary>
        protected override void UpdateTerrain()
        {
            // Nothing: Already updated
        }
    }
}
