/*
 * Periodically adds one egg block of this animal's type to the nearest active egg-collecting coop
 * within range. Start builds the block from the AnimalInfo type name plus " Egg" and draws a
 * random extra delay; Update accumulates time and calls LayEgg once the interval plus delay has
 * passed.
 */
using Assets.Code.Attributes;
using Assets.Code.Objects;
using Assets.Code.Utility;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.Animals {
    internal class EggLayer : MonoBehaviour {
        [JsonIgnore] public float LayEggsSeconds;
        [JsonIgnore] public float CoopMaxDistance;

        [SerializeField] private float elapsed = 0.0f;
        private float timeDelay = 0.0f;

        private Block eggBlock;

        private void Start() {
            var animalType = GetComponent<AnimalInfo>().AnimalType;

            eggBlock = Engine.BlockManager.CreateBlock( animalType + " Egg" );
            // Extra delay of up to 20% of the interval, so animals created together do not all lay
            // on the same frame; with LayEggsSeconds of 60 each animal lays every 60 to 72
            // seconds.
            this.timeDelay = (float) HelperMethods.Random.NextDouble() * LayEggsSeconds * 0.2f;
        }

        private void Update() {
            this.elapsed += Time.deltaTime;

            if ( this.elapsed >= LayEggsSeconds + timeDelay ) {
                this.elapsed = 0.0f;
                LayEgg();
            }
        }

        private void LayEgg() {
            // Coops are compared by squared distance to avoid square roots; destroyed or inactive
            // coops and coops collecting anything other than eggs are skipped.
            var coops = Engine.ObjectManager.GetGroupInstances( "Coop" );
            GameObject bestCoop = null;
            var bestDistance = float.MaxValue;

            foreach ( var coop in coops ) {
                if ( coop == null || !coop.activeSelf ) {
                    continue;
                }

                if ( coop.GetComponent<InventoryController>().CollectionType != CollectionType.Egg ) {
                    continue;
                }

                var dis = ( coop.transform.position - transform.position ).sqrMagnitude;

                if ( dis < bestDistance ) {
                    bestDistance = dis;
                    bestCoop = coop;
                }
            }

            // The range is squared to match; when no coop qualifies or the nearest is too far, no
            // egg is added and the timer has already been reset.
            if ( bestCoop != null && bestDistance <= CoopMaxDistance * CoopMaxDistance ) {
                var burden = bestCoop.GetComponent<Burden>();

                burden.AddToInventory( this.eggBlock );
            }
        }

        internal void DebugLayEgg() {
            LayEgg();
        }
    }
}
