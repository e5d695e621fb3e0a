using Assets.Code.Commands;
using Assets.Code.Forge;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Persistence;
using Assets.Code.Persistence.Versioning;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Code.Objects
{
    /// <summary>
    /// Attach onto world to track objects in a way that can be hooked into for serialization
    /// </summary>
    public class ObjectTracker : MonoBehaviour
    {
        [SerializeField]
        private RendererManager _rendererManager;

        public int ProcessPerUpdate = 10;

        #region Backing Fields

        [SerializeField]
        private HashSet<GameObject> gameObjects = new HashSet<GameObject>();

        [JsonIgnore]
        public List<GameObject> AllPrefabs = new List<GameObject>();

        #endregion Backing Fields

        /// <summary>
        /// This is the lookup table for the revival of objects
        /// This is performance and memory friendly
        /// </summary>
        Dictionary<string, GameObject> prefabLookup = new Dictionary<string, GameObject>();

        Dictionary<string, GameObject> identPrefabs = new Dictionary<string, GameObject>();

        public IEnumerable<GameObject> TrackedObjects
        {
            get { return gameObjects; }
        }

        private void Awake()
        {
            if (AllPrefabs != null)
            {
                AllPrefabs.Select(p => p.GetComponent<Identifier>()).ToList().ForEach(i =>
                {
                    if (i != null)
                    {
                        try
                        {
                            identPrefabs.Add(i.PrefabID, i.gameObject);
                        }
                        catch
                        {

                            Debug.Log("Duplicate prefab found -> " + i.gameObject.name);
                            throw;
                        }
                    }
                });

                foreach (var p in AllPrefabs)
                {
                    var od = p.GetComponent<ObjectDetails>();

                    if (od != null)
                    {
                        prefabLookup.Add(od.ObjectName, p);
                    }
                }
            }
        }

        /// <summary>
        /// This is not performance safe, this should be removed entirely as a recover improvement where a name lookup is needed
        /// Created this, in case things like searching for asteroids are needed later, name searching will be OP
        /// </summary>
        /// <param name="objectName"></param>
        /// <returns></returns>
        public GameObject GetPrefab(string objectName)
        {
            GameObject result = null;
            prefabLookup.TryGetValue(objectName, out result);

            return result;
        }

        /// <summary>
        /// Only method which would work for applying prefabs if there was a lot of map names instead of hard coded objects
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public GameObject GetPrefabFromIdentifier(string id)
        {
            GameObject result = null;
            identPrefabs.TryGetValue(id, out result);

            return result;
        }

        /// <summary>
        /// This will return the prefab for a game object
        /// This could include destroyed container objects so the they remain the same from clear text files
        /// </summary>
        /// <param name="go"></param>
        /// <returns></returns>
        public GameObject GetPrefab(GameObject go)
        {
            var od = go.GetComponent<ObjectDetails>();
            if (od == null)
            {
                var ident = go.GetComponent<Identifier>();
                var prefab = GetPrefabFromIdentifier(ident.PrefabID);
                if (prefab == null)
                {
                    Debug.LogWarning("Could not find prefab for " + go.name);
                    return go;
                }
                return prefab;
            }
            var prefab1 = GetPrefab(od.ObjectName);
            if (prefab1 == null)
            {
                Debug.LogWarning("Could not find prefab for " + go.name);
                return go;
            }
            return prefab1;
        }

        #region public functions

        /// <summary>
        /// Start tracking an object
        /// </summary>
        /// <param name="go"></param>
        public void TrackObject(GameObject go)
        {
            if (!gameObjects.Contains(go))
            {
                gameObjects.Add(go);
                go.transform.SetParent(transform, true);// moved this here so that it is done when its called from anywhere
                _rendererManager.Track(go); //add to the list of objects the render optimizer should track
            }
        }

        /// <summary>
        /// Stop tracking an object
        /// </summary>
        /// <param name="go"></param>
        public void UntrackObject(GameObject go)
        {
            gameObjects.Remove(go);
            _rendererManager.UnTrack(go); //stop manageing the go enabled state
        }

        /// <summary>
        /// Destroy all objects tracked by the tracker
        /// </summary>
        public void EditorDestroyAll()
        {
            gameObjects.ForEach(DestroyImmediate);
            gameObjects.Clear();
        }

        /// <summary>
        /// Destroy all the objects without destorying the header trackable.
        /// </summary>
        public void ClearObjects()
        {
            gameObjects.Where(g => g != null).ForEach(g => ForgeHelper.NetworkDestroy(g));
            gameObjects.Clear();
        }

        #endregion public functions
    }
}
