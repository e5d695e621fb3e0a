/*
 * Keeps one shared map from each registered object's Identifier ID to its GameObject, and turns
 * ID-based requests into calls on that object's ContextActions. The instance methods resolve the
 * ID with Find and pass the result to static overloads. PlantMasterController also calls those
 * overloads after finding a plant by position. Each overload does nothing when given null. AddWork
 * and RemoveWork send an RPC to the server, while GetActions and GetActionsQueued answer from
 * local data.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Persistence;
using Assets.Code.Utility;
using BeardedManStudios.Network;
using UnityEngine;

namespace Assets.Code.Objects
{
    /// <summary>
    /// Finds static (non-networked) objects by their Identifier ID, so that their context actions and moves
    /// are carried out by the server.
    /// </summary>
    public class StaticObjectManager
    {
        private static readonly StaticObjectManager instance = new StaticObjectManager();

        /// <summary>
        /// Keyed by Identifier ID. Registering a second object with the same ID replaces the first
        /// entry.
        /// </summary>
        private readonly Dictionary<string, GameObject> objects = new Dictionary<string, GameObject>();

        public static StaticObjectManager Instance
        {
            get { return instance; }
        }

        public void RegisterObject(GameObject go)
        {
            // The object must carry an Identifier here, whereas DeRegisterObject skips objects
            // that have none.
            objects[go.GetComponent<Identifier>().ID] = go;
        }

        public void DeRegisterObject(GameObject go)
        {
            var id = go.GetComponent<Identifier>();
            if (id != null)
                objects.Remove(id.ID);
        }

        public void GetActions(string id)
        {
            GetActions(Find(id));
        }

        public void GetActionsQueued(string id)
        {
            GetActionsQueued(Find(id));
        }

        public void AddWork(int actionType, string id)
        {
            AddWork(actionType, Find(id));
        }

        public void RemoveWork(int actionType, string id)
        {
            RemoveWork(actionType, Find(id));
        }

        // The server's answers to the context actions of an object found by ID here, or of a plant found by position
        public static void GetActions(ContextActions actions)
        {
            if (actions != null)
                actions.ReceiveActions(actions.Actions.Select(a => a.ActionType).ToArray(), actions.DisabledActions.Select(a => a.ActionType).ToArray());
        }

        public static void GetActionsQueued(ContextActions actions)
        {
            if (actions != null)
            {
                // Collects the distinct action types that already have a command in the work
                // allocator for one of this object's actions. For example, two queued commands for
                // the same action give one entry. The result is converted to bytes for
                // ReceiveQueued.
                var queued = Engine.WorkAllocator.Commands.Where(c => actions.Actions.Contains(c.Action)).Select(c => c.Action.ActionType).Distinct().ToArray();
                actions.RecieveQueued(queued.ConvertToByteArray());
            }
        }

        public static void AddWork(int actionType, ContextActions actions)
        {
            if (actions != null)
                actions.RPC("RequestServerAddWork", NetworkReceivers.Server, actionType);
        }

        public static void RemoveWork(int actionType, ContextActions actions)
        {
            if (actions != null)
                actions.RPC("RequestServerRemoveWork", NetworkReceivers.Server, actionType);
        }

        public void RequestObjectUpdate(string id, Vector3 position, int rotation)
        {
            GameObject go;
            // The go == null test also catches an object destroyed since registration, because
            // Unity's equality operator reports destroyed objects as null.
            if (!objects.TryGetValue(id, out go) || go == null)
                return;

            go.transform.position = position;
            HelperMethods.Rotate(go, rotation);
            var volume = go.GetComponent<Assets.Code.Entities.EntityVolume>();
            if (volume != null)
                volume.enabled = true;
        }

        private ContextActions Find(string id)
        {
            GameObject go;
            if (!objects.TryGetValue(id, out go) || go == null)
                return null;
            // Searches the object and its children, so the ContextActions may sit on a child.
            return go.GetComponentInChildren<ContextActions>();
        }
    }
}
