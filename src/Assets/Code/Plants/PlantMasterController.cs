/*
 * Holds every live plant in a map keyed by its block coordinate, and updates each one from Update
 * with the current game time. It also serves requests that name a plant by coordinate or by world
 * position. Plants join through RegisterPlant, which also initialises them, and leave through
 * DeRegisterPlant or ResetScene. Context-action requests become the plant's ContextActions and go
 * to StaticObjectManager's static overloads, so plants and ID-registered objects share one path to
 * the server.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Objects;
using Assets.Code.Rendering.Trees;
using UnityEngine;

namespace Assets.Code.Plants
{
    /// <summary>
    /// Keeps every plant by its position: grows them each frame, and carries out what is asked of a plant
    /// by position (context actions, chopping, felling, fruit).
    /// </summary>
    public class PlantMasterController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it points to the last component to wake and stays null before any has.
        /// </summary>
        private static PlantMasterController instance;

        private readonly Dictionary<Coordinate, Plant> plants = new Dictionary<Coordinate, Plant>();

        public static PlantMasterController Instance
        {
            get { return instance; }
        }

        private void Awake()
        {
            instance = this;
        }

        private void Update()
        {
            // Loops over a copy of the values, so a plant may register or deregister plants during
            // its own update without breaking the loop.
            foreach (var plant in plants.Values.ToArray())
            {
                // Skips entries whose plant was destroyed but not yet deregistered, because Unity
                // reports destroyed objects as null.
                if (plant != null)
                    plant.DoUpdate(Time.time);
            }
        }

        public void ResetScene()
        {
            plants.Clear();
        }

        public void RegisterPlant(Coordinate location, Plant plant)
        {
            // Registering at an occupied coordinate replaces the old plant without deregistering
            // it. Init and DoUpdate both receive Time.time, so the plant sees one clock from
            // registration onward.
            plants[location] = plant;
            plant.Init(Time.time);
        }

        public void DeRegisterPlant(Coordinate location)
        {
            plants.Remove(location);
        }

        public Plant GetPlantAt(Coordinate location)
        {
            Plant plant;
            // A coordinate with no plant gives null, and every caller below checks for it.
            plants.TryGetValue(location, out plant);
            return plant;
        }

        public void TrackUpdatedModel(GameObject model)
        {
            if (RendererManager.Instance != null)
                RendererManager.Instance.Track(model);
        }

        public void UnTrackOldModel(GameObject model)
        {
            if (RendererManager.Instance != null)
                RendererManager.Instance.UnTrack(model);
        }

        public void RemoveFruit(Coordinate location)
        {
            var plant = GetPlantAt(location);
            if (plant != null)
                plant.RemoveFruit();
        }

        /// <summary>
        /// Takes a block of wood out of the tree's model.
        /// </summary>
        public void ChopTree(Coordinate treeLocation, Coordinate woodLocation)
        {
            var plant = GetPlantAt(treeLocation);
            if (plant == null)
                return;

            var remesher = plant.GetComponentInChildren<Remesher>();
            if (remesher != null)
            {
                // The mesh is rebuilt right after the block is taken out, so the change shows in
                // the tree's model.
                remesher.RemoveBlock(woodLocation);
                remesher.Remesh();
            }
        }

        /// <summary>
        /// Tips the tree over onto its side.
        /// </summary>
        public void FellTree(Coordinate treeLocation)
        {
            var plant = GetPlantAt(treeLocation);
            if (plant != null)
                plant.transform.rotation = Quaternion.Euler(0f, 0f, 90f) * plant.transform.rotation;
        }

        public void GetActions(Vector3 position)
        {
            StaticObjectManager.GetActions(FindActions(position));
        }

        public void GetActionsQueued(Vector3 position)
        {
            StaticObjectManager.GetActionsQueued(FindActions(position));
        }

        public void AddWork(int actionType, Vector3 position)
        {
            StaticObjectManager.AddWork(actionType, FindActions(position));
        }

        public void RemoveWork(int actionType, Vector3 position)
        {
            StaticObjectManager.RemoveWork(actionType, FindActions(position));
        }

        private ContextActions FindActions(Vector3 position)
        {
            // The position is converted with ToCoordinate and must match the exact key the plant
            // was registered under, or no actions are found.
            var plant = GetPlantAt(position.ToCoordinate());
            return plant != null ? plant.GetComponentInChildren<ContextActions>() : null;
        }
    }
}
