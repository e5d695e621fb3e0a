/*
 * Runs one building or destroying session by creating and driving ShapeController instances from
 * prefabs keyed by shape. A caller sets the block, shape and mode with Build or EditObject, then
 * calls Run every frame until Finished is true. Run spawns a controller and forwards to it, and
 * after each completed placement it either spawns a fresh one or finishes. Block ID 0 selects the
 * destroy prefabs instead of the build prefabs.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Assets.Code.Utility;
using Assets.Code.Library;
using Assets.Code.Commands;

namespace Assets.Code.UI.BuildingTaskbar {

    public class Builder : MonoBehaviour {
        private enum BuilderState {
            Init,
            Running,
            Finished
        }

        private ushort blockID;
        private BuildShape buildShape;
        private BuildMode buildMode;

        [SerializeField]
        private GameObject[] buildShapePrefabs;
        [SerializeField]
        private GameObject[] destroyShapePrefabs;

        private Dictionary<BuildShape, GameObject> buildShapePrefabLookup;
        private Dictionary<BuildShape, GameObject> destroyShapePrefabLookup;

        private GameObject controllerInstance;
        private ShapeController shapeController;

        private BuilderState builderState;

        public bool Finished {
            get {
                return builderState ==  BuilderState.Finished;
            }
        }

        public ushort BlockID {
            get {
                return blockID;
            }
        }

        private void Awake() {
            // Each prefab is keyed by the Shape of its own ShapeController; ToDictionary throws if
            // two prefabs in one array report the same shape.
            buildShapePrefabLookup = buildShapePrefabs.ToDictionary(b => b.GetComponent<ShapeController>().Shape, b => b);
            destroyShapePrefabLookup = destroyShapePrefabs.ToDictionary(b => b.GetComponent<ShapeController>().Shape, b => b);
        }

        private void OnDestroy() {
            if (controllerInstance != null) {
                Destroy(controllerInstance);
                shapeController = null;
            }
        }

        public void Build(ushort blockID, BuildShape shape, BuildMode mode) {
            this.blockID = blockID;
            this.buildShape = shape;
            this.buildMode = mode;
        }

        public void ChangeShape(BuildShape shape) {
            // Only applies while building a block; with ID 0 the call is ignored. Going back to
            // Init makes the next Run spawn a controller for the new shape.
            if (blockID != (ushort)0) {
                this.buildShape = shape;
                if (shapeController != null) {
                    shapeController.Cancel();
                    builderState = BuilderState.Init;
                }
            }
        }

        /// <summary>
        /// Set by EditObject; while it is set, every SpawnController call hands off to EditObject
        /// again.
        /// </summary>
        private GameObject _editingGO;

        public void EditObject(GameObject objectGO, ushort id, BuildShape shape) {
            _editingGO = objectGO;
            this.buildShape = shape;
            this.blockID = id;
            if (shapeController != null) {
                shapeController.Cancel();
                Destroy(controllerInstance);
            }

            var shapePrefab = buildShapePrefabLookup[buildShape];
            controllerInstance = Instantiate(shapePrefab);
            // The build prefab for this shape must carry an ObjectSingleShape, which is
            // initialised with the object instead of the build mode.
            ObjectSingleShape shape2 = controllerInstance.GetComponent<ObjectSingleShape>();
            shape2.Init(blockID, objectGO);
            shapeController = shape2;
            builderState = BuilderState.Running;
        }

        private void SpawnController() {
            if (controllerInstance != null) {
                Destroy(controllerInstance);
                shapeController = null;
            }

            GameObject shapePrefab;
            // Block ID 0 means destroying, so the destroy prefab for the same shape is used; a
            // shape missing from the lookup throws KeyNotFoundException.
            if (this.blockID != (ushort)0) {
                shapePrefab = buildShapePrefabLookup[buildShape];
            } else {
                shapePrefab = destroyShapePrefabLookup[buildShape];
            }

            controllerInstance = Instantiate(shapePrefab);
            shapeController = controllerInstance.GetComponent<ShapeController>();
            shapeController.Init(blockID, buildMode);

            if (_editingGO != null) {
                EditObject(_editingGO, blockID, buildShape);
            }
        }

        public void Run() {
            switch (builderState) {
                case BuilderState.Init:
                    SpawnController();
                    builderState = BuilderState.Running;
                    break;

                case BuilderState.Running:
                    shapeController.Run();

                    if (shapeController.State == ControllerState.Completed) {
                        // Object shapes finish after one placement unless destroying. Other shapes
                        // restart for another placement while destroying or while the inventory
                        // still holds at least one of the block, and finish otherwise.
                        if (buildShape.In(BuildShape.ObjectSingle, BuildShape.ObjectSingleInset)) {
                            builderState = blockID == 0 ? BuilderState.Init : BuilderState.Finished;
                        } else if (blockID == 0 || Engine.GlobalInventory.HasResources(new[] { new ResourceRequirement(blockID, 1) })) {
                            builderState = BuilderState.Init;
                        } else {
                            builderState = BuilderState.Finished;
                        }
                    }

                    // Escape ends the session at once and cancels whatever the controller was
                    // doing.
                    if (Input.GetKeyDown(KeyCode.Escape)) {
                        builderState = BuilderState.Finished;
                        shapeController.Cancel();
                    }
                    break;
            }
        }
    }
}
