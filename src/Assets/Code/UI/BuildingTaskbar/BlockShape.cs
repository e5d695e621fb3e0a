/*
 * Drives a one-block placement or removal as a per-frame state machine. Run first spawns a preview
 * slightly larger than one block, then follows the cursor each frame. A left click either deletes
 * the block under the cursor or places BlockID in the cell next to the hit face, after which the
 * state becomes Completed.
 */
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Utility;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Assets.Code.UI.BuildingTaskbar {
    /// <summary>
    /// Shape creator for a generic block
    /// </summary>
    public class BlockShape : ShapeController {

        public override void Run() {
            switch (State) {
                case ControllerState.Initialize:
                    shapeInstance = this.SpawnPrefab();
                    shapeInstance.transform.localScale = Vector3.one * 1.01f;
                    state = ControllerState.Placing;
                    break;
                case ControllerState.Placing:
                    // Over UI the preview is hidden and the frame does nothing, so clicks on
                    // panels never build.
                    if(EventSystem.current.IsPointerOverGameObject()) {
                        shapeInstance.SetActive(false);
                        return;
                    }
                    shapeInstance.SetActive(true);

                    Coordinate hitPos, normal;

                    if(HelperMethods.GetBlockAtCursorCollider(out hitPos, out normal, false, shapeInstance)) {
                        bool isDelete = false;
                        Coordinate position;
                        // Holding either Control key targets the hit block itself for deletion;
                        // otherwise the target is the neighbouring cell across the hit face
                        // normal.
                        if(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) {
                            ToggleMeshTexture(shapeInstance, false);
                            position = hitPos;
                            isDelete = true;
                        } else {
                            ToggleMeshTexture(shapeInstance, true);
                            position = hitPos + normal;
                        }

                        shapeInstance.transform.position = position.ToVector3() + HelperMethods.HalfVector3;
                        // Start and end are the same cell, so the modify and notify calls cover
                        // only that block.
                        shapeRange = new CoordinateRange(position, position);

                        if(Input.GetMouseButtonDown(0)) {
                            if(isDelete) {
                                ProcessDelete();
                            } else {
                                Process();
                            }

                            state = ControllerState.Completed;
                        }
                    }
                    break;
            }
        }

        private void ProcessDelete() {
            DestroySingleShape.ProcessDestroyAt(shapeRange.Start);
            FinishedModifying(shapeRange, UpdateInfo.Delta);
            GameObject.Destroy(shapeInstance);
        }

        private void Process() {
            UpdateInventory();
            UpdateTerrain();
            GameObject.Destroy(shapeInstance);
        }

        private void UpdateInventory() {
            // The prefab editor places blocks without using up inventory; elsewhere one item of
            // BlockID is taken per placement.
            if(GameManager.GameMode != GameMode.PrefabEditor) {
                Engine.GlobalInventory.TakeItem(this.BlockID, 1);
            }
        }

        protected override void UpdateTerrain() {
            // Targets at Y 0 leave the terrain unchanged.
            if(shapeRange.Start.Y != 0) {
                ModifyTerrain(shapeRange.Start, BlockID);
                FinishedModifying(shapeRange, UpdateInfo.Delta | BuildMode);
            }
        }
    }
}
