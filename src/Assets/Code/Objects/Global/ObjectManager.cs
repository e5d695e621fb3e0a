/*
 * Maps each prefab in a serialized list to a Block and tracks the live instances of each object
 * name. OnEnable turns every listed prefab's ObjectDetails name into a Block through the block
 * manager and stores it in ObjectDatabase, which the prefab, recipe, group and details lookups
 * then read. RegisterBlockIDs creates block definitions for listed names that lack one, but only
 * outside play mode. AddInstance and RemoveInstance keep ObjectInstances in step with placed
 * objects and raise OnInstancesModified, which the name, type and group instance queries rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Assets.Code.Commands;
using Assets.Code.BlockData;
using Assets.Code.Blocks;
using Assets.Code.Utility;
using Assets.Code.Persistence;
using Assets.Code.Persistence.Versioning;

namespace Assets.Code.Objects
{

    [CreateAssetMenu]
    public class ObjectManager : ScriptableObject
    {
        /// <summary>
        /// Receives the instance's GameObject and true when it was added or false when it was
        /// removed; RemoveInstance raises it only when the name already has a set.
        /// </summary>
        public event Action<GameObject, bool> OnInstancesModified;

        #region Backing Fields

        /// <summary>
        /// Every entry is expected to carry ObjectDetails, because OnEnable and RegisterBlockIDs
        /// read ObjectName from it without a null check.
        /// </summary>
        [SerializeField]
        private List<GameObject> objects = new List<GameObject>();
        [SerializeField]
        private BlockManager blockManager;
        #endregion

        /// <summary>
        /// Filled only in OnEnable, so prefabs added to the list afterwards are not found until the
        /// asset is enabled again.
        /// </summary>
        public Dictionary<Block, GameObject> ObjectDatabase = new Dictionary<Block, GameObject>();
        /// <summary>
        /// Grouped by ObjectName; RemoveInstance never deletes a key, so a set can be empty or
        /// still hold destroyed objects.
        /// </summary>
        public Dictionary<string, HashSet<GameObject>> ObjectInstances = new Dictionary<string, HashSet<GameObject>>();

        private void OnEnable()
        {
            foreach (var o in objects)
            {
                var od = o.GetComponent<ObjectDetails>();
                string objName = od.ObjectName;
                Block block = blockManager.CreateBlock(objName);
                // When two prefabs yield the same block, the first one in the list is kept and the
                // later one is skipped without a message.
                if (!ObjectDatabase.ContainsKey(block))
                {
                    ObjectDatabase.Add(block, o);
                }
            }
        }

        /// <summary>
        /// Attempts to add all objects in the object manager to the current blockmanager
        /// </summary>
        public void RegisterBlockIDs()
        {
            foreach (var o in objects)
            {
                var od = o.GetComponent<ObjectDetails>();
                string objName = od.ObjectName;
                if (!blockManager.IsBlockDefinition(objName, false))
                {
                    // In play mode missing definitions are only logged; in the editor a definition
                    // is created as Placeable when IsPlaceable is set and as Item otherwise, and
                    // it takes the prefab's friendly name.
                    if (Application.isPlaying)
                    {
                        Debug.Log("CRITICAL - Block ID's need to be updated -> " + objName);
                    }
                    else
                    {
                        var newDefine = blockManager.DefineNewBlock(objName, od.ObjectType, od.IsPlaceable ? ItemType.Placeable : ItemType.Item);
                        newDefine.FriendlyName = od.FriendlyName;
                    }
                }
            }
        }

        public GameObject[] GetGroupPrefabs(string groupName)
        {
            // Returns an empty array when no prefab is in the group; the order follows dictionary
            // enumeration.
            return ObjectDatabase.Where(o => o.Value.GetComponent<ObjectDetails>().ObjectGroup == groupName).Select(o => o.Value).ToArray();
        }

        public ResourceRequirement[] GetRecipe(string objectName)
        {
            var block = blockManager.CreateBlock(objectName);
            // Unknown names get an empty array, never null.
            var result = new ResourceRequirement[0];
            GameObject go;
            if (ObjectDatabase.TryGetValue(block, out go))
            {
                // Clone gives a shallow copy, so callers can change the returned array without
                // changing the prefab's recipe array.
                result = (ResourceRequirement[])go.GetComponent<ObjectDetails>().recipe.Clone();
            }
            return result;
        }

        /// <summary>
        /// Will add the obhect details to the database of instances of this type
        /// </summary>
        /// <param name="od"></param>
        public void AddInstance(ObjectDetails od)
        {
            HashSet<GameObject> objects;
            // The set for a name is created on its first instance; adding the same GameObject
            // again leaves the set unchanged but still raises the event.
            if (!ObjectInstances.TryGetValue(od.ObjectName, out objects))
            {
                objects = new HashSet<GameObject>();
                ObjectInstances.Add(od.ObjectName, objects);
            }
            objects.Add(od.gameObject);
            if (OnInstancesModified != null) OnInstancesModified(od.gameObject, true);
        }

        public void RemoveInstance(ObjectDetails od)
        {
            HashSet<GameObject> objects;
            // An unknown name does nothing and raises no event.
            if (ObjectInstances.TryGetValue(od.ObjectName, out objects))
            {
                objects.Remove(od.gameObject);

                if (OnInstancesModified != null) OnInstancesModified(od.gameObject, false);
            }
        }

        public List<GameObject> GetGroupInstances(string objectGroup)
        {
            List<GameObject> result = new List<GameObject>();

            foreach (var item in ObjectInstances)
            {
                // All members of a set share an ObjectName, so the first entry that is not
                // destroyed stands for the whole set; a set whose members are all destroyed is
                // skipped, while matched sets are added with every member, destroyed ones
                // included.
                GameObject obj = item.Value.FirstOrDefault(g => g != null);
                if (obj != null)
                {
                    var od = obj.GetComponent<ObjectDetails>();
                    if (od != null && od.ObjectGroup == objectGroup)
                    {
                        result.AddRange(item.Value);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// If the item is a placable item then it looks for OBject type, not obj name
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public List<GameObject> GetNameOrTypeInstances(string text)
        {
            List<GameObject> result = new List<GameObject>();

            foreach (var item in ObjectInstances)
            {
                // Takes the first entry as it is; if that entry is destroyed, Unity's null
                // comparison skips the whole set.
                GameObject obj = item.Value.FirstOrDefault();
                if (obj != null)
                {
                    var od = obj.GetComponent<ObjectDetails>();
                    if (od != null)
                    {
                        if (od.ObjectType == text || od.name == text) //needs the test to find source object which has a different name, this is dodgey need cleaner way
                        {
                            result.AddRange(item.Value);
                        }
                    }
                }
            }

            return result;
        }

        public GameObject GetPrefab(string prefabID)
        {
            // Linear scan of the prefabs for an Identifier with a matching PrefabID; gives null
            // when none matches.
            return ObjectDatabase.Values
                .Where(
                g =>
                {
                    var ident = g.GetComponent<Identifier>();
                    if (ident != null && ident.PrefabID == prefabID)
                    {
                        return true;
                    }
                    return false;
                }).FirstOrDefault();
        }

        /// <summary>
        /// This will return a prefab from a block information
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public GameObject GetPrefab(Block b)
        {
            GameObject GO = null;
            // Leaves null for a block with no registered prefab.
            ObjectDatabase.TryGetValue(b, out GO);

            return GO;
        }

        /// <summary>
        /// Used by the UI preview to show what prefabs exist
        /// </summary>
        /// <param name="objectName"></param>
        /// <returns></returns>
        public GameObject[] GetInstancesByName(string objectName)
        {
            HashSet<GameObject> result = null;
            ObjectInstances.TryGetValue(objectName, out result);

            // Returns a copy, so callers cannot change the tracked set; unknown names give an
            // empty array.
            return result == null ? new GameObject[0] : result.ToArray();

        }

        public string GetFriendlyName(string objectName)
        {
            var definition = blockManager.GetDefinition(objectName);
            // Builds the Block straight from the definition's BlockID; the indexer throws
            // KeyNotFoundException when no prefab is registered for it.
            return this.ObjectDatabase[new Block(definition.BlockID)].GetComponent<ObjectDetails>().FriendlyName;
        }

        /// <summary>
        /// Finds a prefab from the manager if it exsits, must be defined in List objects within the inspector and water be active object
        /// </summary>
        /// <param name="objectName"></param>
        /// <returns>specified prefab</returns>
        public GameObject GetPrefabFromName(string objectName)
        {
            // Without a valid Engine, as in the editor, the first BlockManager loaded in memory is
            // used; First throws if none is loaded.
            var blocks = Engine.Valid ? Engine.BlockManager : UnityEngine.Resources.FindObjectsOfTypeAll<BlockManager>().First();

            return GetPrefab(blocks.CreateBlock(objectName));
        }

        /// <summary>
        /// Gets Object details from a prefab name
        /// </summary>
        /// <param name="objectName"></param>
        /// <returns></returns>
        public ObjectDetails GetDetails(string objectName)
        {
            // Uses Engine.BlockManager instead of the serialized field; throws
            // KeyNotFoundException for an unregistered name.
            return ObjectDatabase[Engine.BlockManager.CreateBlock(objectName)].GetComponent<ObjectDetails>();
        }

        public ObjectDetails GetDetails(ushort id)
        {
            // Same lookup by numeric block id, and it throws the same way for an unknown id.
            return ObjectDatabase[new Block(id)].GetComponent<ObjectDetails>();
        }
    }
}
