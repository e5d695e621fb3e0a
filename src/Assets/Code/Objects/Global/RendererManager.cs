/*
 * Switches tracked mesh renderers' GameObjects on or off by their horizontal distance from the
 * current view point, checking a fixed number per frame in turn. Track collects MeshRenderers from
 * an object and its children, skipping the terrain and water layers, into a set and a list.
 * UnTrack removes renderers from the set only. Update walks the list, and every maintenance
 * interval the list is rebuilt from the set, so removals and destroyed renderers drop out of the
 * loop only at that rebuild.
 */
using Assets.Code.Game;
using Assets.Code.UI;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Code.Objects
{
    /// <summary>
    /// This object will remain dumb, the first and only thing to do with the object is to manage the objects being showns according to frustum
    /// </summary>
    public class RendererManager : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake, so the most recently awakened manager is the one returned.
        /// </summary>
        private static RendererManager _instance;
        public static RendererManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Seconds between list rebuilds, compared against summed Time.deltaTime.
        /// </summary>
        [SerializeField]
        private float _maintenanceFrequency = 60;
        [SerializeField]
        private int _objectsPerUpdate = 10;
        [SerializeField]
        private int _distanceThreshold = 10;

        private int _terrainLayer;
        private int _waterlayer;
        private float _maintenanceElapsed = 0;
        /// <summary>
        /// Round-robin position in _rendererList, kept across frames.
        /// </summary>
        private int _currentObject;

        /// <summary>
        /// The set blocks duplicates; the list gives the indexed order Update walks.
        /// </summary>
        private HashSet<MeshRenderer> _renderers = new HashSet<MeshRenderer>();
        private List<MeshRenderer> _rendererList = new List<MeshRenderer>();

        private void Awake()
        {
            _instance = this;

            _terrainLayer = LayerMask.NameToLayer("VoxelTerrain");
            _waterlayer = LayerMask.NameToLayer("Water");
        }

        public void Track(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            // Includes inactive children, so renderers already hidden by ToggleObject are still
            // found when an object is tracked again.
            var renderers = go.GetComponentsInChildren<MeshRenderer>(true);

            foreach (var r in renderers)
            {
                //Don't want renderer manager to mess with the voxel terrain.
                //It is very high poly and there are only 6 in the world.
                if (r.gameObject.layer == _terrainLayer || r.gameObject.layer==_waterlayer)
                { 
                    continue;
                }
                // Add returns false for a renderer already tracked, so the list gets each renderer
                // once.
                if (_renderers.Add(r))
                {
                    _rendererList.Add(r);
                }
            }
        }
        public void UnTrack(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            var renderers = go.GetComponentsInChildren<MeshRenderer>(true);

            foreach (var r in renderers)
            {
                // Only the set changes; the list still holds these renderers until DoMaintenance
                // rebuilds it.
                _renderers.Remove(r);
            }
        }


        private void Update()
        {
            _maintenanceElapsed += Time.deltaTime;
            if (_maintenanceElapsed >= _maintenanceFrequency)
            {
                _maintenanceElapsed = 0;
                DoMaintenance();
            }

            if (_rendererList.Count > 0)
            {
                // With 25 renderers and 10 per update, frames check 0–9, 10–19, then 20–24
                // followed by 0–4 after the wrap; with fewer renderers than the per-update count,
                // some are checked twice in one frame.
                for (int currentObject = 0; currentObject < _objectsPerUpdate; currentObject++)
                {
                    if (_currentObject >= _rendererList.Count)
                    {
                        _currentObject = 0;
                    }
                    ToggleObject(_currentObject);
                    _currentObject++;
                }
            }
        }

        private void ToggleObject(int idx)
        {
            var r = _rendererList[idx];

            if (r != null)
            {
                // Only X and Z are compared, so height does not affect visibility.
                float deltaX = r.transform.position.x - Controls.Instance.CurrentViewPoint.x;
                float deltaZ = r.transform.position.z - Controls.Instance.CurrentViewPoint.z;

                float sqrDistance = deltaX * deltaX + deltaZ * deltaZ;

                // Squared distances avoid a square root: with ObjectDistance 100 the limit is 164,
                // so anything within 164 units (26896 squared) is shown.
                int distanceThreshold = GameManager.Instance.ObjectDistance + 64;
                bool visible = sqrDistance <= distanceThreshold * distanceThreshold;

                // SetActive is called only when the state must change, and it switches the
                // renderer's whole GameObject, children included.
                if (visible && !r.gameObject.activeSelf)
                {
                    r.gameObject.SetActive(true);
                }
                else if (!visible && r.gameObject.activeSelf)
                {
                    r.gameObject.SetActive(false);
                }
            }
        }

        private void DoMaintenance()
        {
            // Drops destroyed and untracked renderers; if the list shrinks, Update wraps the
            // cursor back to zero.
            _rendererList = _renderers.Where(r => r != null).ToList();
        }
    }
}
