/*
 * Periodically adds one honey block to the nearest active honey-collecting apiary within range,
 * with the same timing and nearest-container search as egg laying. Apiaries are looked up in the
 * object group named "Coop" and told apart from egg coops by their inventory collection type.
 */
using Assets.Code.Attributes;
using Assets.Code.Objects;
using Assets.Code.Utility;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.Animals {
    internal class HoneyProducer : MonoBehaviour {
        [JsonIgnore] [SerializeField] private float _productionSeconds;
        [JsonIgnore] [SerializeField] private float _apiaryMaxDistance;

        [SerializeField] private float _elapsed;
        private                  float _timeDelay;

        private Block _honeyBlock;

        private void Start() {
            _honeyBlock = Engine.BlockManager.CreateBlock( "Honey" );
            // Random extra delay of up to 20% of _productionSeconds, drawn once; with 100 seconds
            // each producer fires every 100 to 120 seconds.
            _timeDelay = (float) HelperMethods.Random.NextDouble() * _productionSeconds * 0.2f;
        }

        private void Update() {
            _elapsed += Time.deltaTime;

            if ( _elapsed >= _productionSeconds + _timeDelay ) {
                _elapsed = 0.0f;
                ProduceHoney();
            }
        }

        private void ProduceHoney() {
            var apiaries = Engine.ObjectManager.GetGroupInstances( "Coop" );
            GameObject bestApiary = null;
            var bestDistance = float.MaxValue;

            foreach ( var apiary in apiaries ) {
                if ( apiary == null || !apiary.activeSelf ) {
                    continue;
                }

                if ( apiary.GetComponent<InventoryController>().CollectionType != CollectionType.Honey ) {
                    continue;
                }

                // Squared distance, compared against the squared range below so no square root is
                // needed.
                var dis = ( apiary.transform.position - transform.position ).sqrMagnitude;

                if ( dis < bestDistance ) {
                    bestDistance = dis;
                    bestApiary = apiary;
                }
            }

            // When no apiary qualifies, or the nearest one is beyond _apiaryMaxDistance, the honey
            // for this cycle is lost.
            if ( bestApiary != null && bestDistance <= _apiaryMaxDistance * _apiaryMaxDistance ) {
                var burden = bestApiary.GetComponent<Burden>();

                burden.AddToInventory( _honeyBlock );
            }
        }

        /// <summary>
        /// Produces honey at once without touching the elapsed timer.
        /// </summary>
        internal void DebugProduceHoney() {
            ProduceHoney();
        }
    }
}
