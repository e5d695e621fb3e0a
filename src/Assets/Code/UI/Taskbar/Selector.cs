/*
 * Runs one shape controller at a time for the chosen action. Launch maps the action to a
 * BuildShape and, if a controller is live, cancels it and returns to Init. Update spawns the
 * matching prefab in Init and then calls its Run every frame. On Completed it goes back to Init so
 * a new controller takes the next shape, and Escape cancels it and moves to Finished, where
 * nothing more runs.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Commands.Actions;
using Assets.Code.UI.BuildingTaskbar;
using Enum = System.Enum;

namespace Assets.Code.UI.Taskbar
{
    public class Selector : MonoBehaviour
    {
        private BuildShape buildShape;

        [SerializeField] private GameObject[] buildShapePrefabs;
        private Dictionary<BuildShape, GameObject> buildShapePrefabLookup;
        private GameObject controllerInstance;
        private ShapeController shapeController;

        enum SelectorState
        {
            Init,
            Running,
            Finished
        }

        SelectorState state;

        private void Awake()
        {
             // Keys each prefab by the Shape of its ShapeController, so two prefabs with the same
             // shape make ToDictionary throw.
             buildShapePrefabLookup = buildShapePrefabs.ToDictionary(b => b.GetComponent<ShapeController>().Shape, b => b); 
        }

        private void OnDestroy()
        {
            if (controllerInstance != null)
            {
                Destroy(controllerInstance);
                shapeController = null;
            }

        }

        public void Launch(ActionType actionType)
        {
            // Any other action type leaves buildShape at its previous value.
            switch (actionType)
            {
                case ActionType.Mine:
                    buildShape = BuildShape.Mine;
                    break;
                case ActionType.Zone:
                    buildShape = BuildShape.AnimalZone;
                    break;
                case ActionType.Till:
                    buildShape = BuildShape.FarmZone;
                    break;
                case ActionType.Quarry:
                    buildShape = BuildShape.QuarryZone;
                    break;
            }

            // With no controller yet, state is still its default Init, so the next Update spawns
            // the chosen shape anyway.
            if (shapeController != null)
            {
                shapeController.Cancel();
                state = SelectorState.Init;
            }
        }

        private void Update()
        {
            switch (state)
            {
                case SelectorState.Init:
                    SpawnController();
                    state = SelectorState.Running;
                    break;
                case SelectorState.Running:
                    shapeController.Run();
                    if (shapeController.State == ControllerState.Completed)
                    {
                        state = SelectorState.Init;
                    }
                    if (Input.GetKeyDown(KeyCode.Escape))
                    {
                        state = SelectorState.Finished;
                        shapeController.Cancel();
                    }
                    break;
            }

        }

        

        private void SpawnController()
        {
            if (controllerInstance != null)
            {
                Destroy(controllerInstance);
                shapeController = null;
            }

            // Throws if no prefab was registered for the current shape.
            var prefabInstance = buildShapePrefabLookup[buildShape];
            controllerInstance = Instantiate(prefabInstance);
            shapeController = controllerInstance.GetComponent<ShapeController>();


        }


    }
}
