/*
 * Spawns a randomly chosen predator prefab through the networking layer at random intervals
 * between the minimum and maximum spawn times. In the instantiate callback, each new predator is
 * placed near the map edge on a pathable block above grass or dirt and registered with the object
 * tracker. The countdown restarts and a new interval is drawn before each spawn.
 */
using BeardedManStudios.Network;
using Assets.Code.Entities;
using Assets.Code.Library;
using Assets.Code.Utility;
using UnityEngine;
using Random = System.Random;

namespace Assets.Code.Animals
{
    public class PredatorSpawner: MonoBehaviour
    {
        [SerializeField]
        private GameObject[] _prefabs;
        [SerializeField]
        private float _minTimeToSpawn = 300f;
        [SerializeField]
        private float _maxTimeToSpawn = 1800f;
        /// <summary>
        /// Seconds until the next spawn; drawn in Start and again after every spawn.
        /// </summary>
        [SerializeField]
        private float _targetTime = 0f;
        [SerializeField]
        private float _elapsed = 0f;

        private void Start()
        {
            ComputeTargetTime();
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;
            if (_elapsed >= _targetTime)
            {
                _elapsed = 0;
                ComputeTargetTime();
                SpawnPredator();
            }
        }

        private void SpawnPredator()
        {
            int idx = HelperMethods.Random.Next(_prefabs.Length);
            BeardedManStudios.Network.Networking.Instantiate(_prefabs[idx], NetworkReceivers.AllBuffered, s =>
            {
                var go = s.gameObject;
                go.transform.position = FindMapEdge().ToVector3();
                Engine.ObjectTracker.TrackObject(go);
            });
        }

        /// <summary>
        /// Samples random points on a circle of radius world radius minus 4, accepting only a
        /// pathable block whose block below is categorised Grass or Dirt. After 100 rejected
        /// samples it logs and returns the last coordinate it looked at, which was not accepted.
        /// </summary>
        private static Coordinate FindMapEdge()
        {
            Coordinate edgeCoord;
            bool success = false;
            int r = GameSettings.WorldSizeToBlockRadius(Engine.ChunkManager.WorldSize) - 4;
            int pos = 0;
            do
            {
                // Pick a random direction to find an edge
                float dir = HelperMethods.Random.NextFloat(0, 360);
                Vector2 pt = new Vector2(Mathf.Cos(dir * Mathf.Deg2Rad), Mathf.Sin(dir * Mathf.Deg2Rad)) * r;

                if (HelperMethods.FindTopTerrainBlock((int) pt.x, (int) pt.y, out edgeCoord))
                {
                    edgeCoord += Coordinate.Up;
                    success = BlockReserve.Instance.IsPathable(edgeCoord) && 
                        Engine.BlockManager[Engine.TerrainEntity[edgeCoord + Coordinate.Down].ID].Category.In("Grass", "Dirt");
                }

                if (!success)
                {
                    ++pos;
                    if (pos >= 100)
                    {
                        break;
                    }
                }
            } while (!success);

            if (pos >= 100)
            {
                Debug.Log("Coult not spawn");
            }

            return edgeCoord;
        }

        private void ComputeTargetTime()
        {
            _targetTime = HelperMethods.Random.NextFloat(_minTimeToSpawn, _maxTimeToSpawn);
        }

        /// <summary>
        /// Spawns immediately without touching the running countdown.
        /// </summary>
        public void DebugSpawn()
        {
            SpawnPredator();
        }
    }
}
