/*
 * Decides whether a hive exists, then releases bees from it during daytime hours and removes them
 * outside those hours or when the hive goes away. Start rolls existence once for wild hives under
 * a plant, caches the shared sky and bee prefabs in static fields, and registers existing wild
 * hives in AllHives. Update accumulates time between hour 6 and hour 19 and calls SpawnBee
 * whenever this hive's random release interval elapses. Two static counters, one for apiary hives
 * and one for wild hives, hold the live bee totals across all hives and are checked against global
 * limits before every spawn; DespawnBees rolls them back by this hive's list size, so every
 * spawned bee must go into _bees.
 */
using System;
using System.Collections.Generic;
using Assets.Code.Attributes;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Persistence;
using Assets.Code.Plants;
using Assets.Code.Utility;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.Animals {
    public class Beehive : MonoBehaviour {
        /// <summary>
        /// Registry of existing wild hives; apiary hives are never added, and a hive leaves the set
        /// when it is disabled.
        /// </summary>
        public static readonly HashSet<Beehive> AllHives = new HashSet<Beehive>();
        [SerializeField] private bool _beehiveExists;
        /// <summary>
        /// Once set, the existence roll in Start is skipped, so running Start again does not
        /// re-roll the hive.
        /// </summary>
        [SerializeField] private bool _init;

        private static GameObject[] s_beePrefabs;

        private static TOD_Sky s_timeOfDay;
        /// <summary>
        /// Live bee totals shared by every hive: wild hives count in s_beeCount, apiary hives in
        /// s_apiaryBeeCount.
        /// </summary>
        private static int s_beeCount = 0;
        private static int s_apiaryBeeCount = 0;

        /// <summary>
        /// Probability from 0 to 1 that a wild hive on a plant exists; at 0.1 roughly one plant
        /// hive in ten appears.
        /// </summary>
        [Header( "Config" )] [JsonIgnore] [SerializeField]
        private float chanceToExist = 0.1f;

        private const float BEE_RELEASE_MINTIME = 5f;
        private const float BEE_RELEASE_MAXTIME = 120f;

        private const float START_HOUR = 6f;
        private const float END_HOUR = 19f;

        [SerializeField] private bool _inApiary;

        private readonly List<GameObject> _bees = new List<GameObject>();
        private          float            _elapsed;
        private          float            _elapsedTarget;

        private void Start() {
            // Apiary hives skip the roll, so their existence comes only from the serialized
            // _beehiveExists value.
            if ( !_inApiary && !_init ) {
                _init = true;
                // A hive not under a Plant is never rolled and keeps its current _beehiveExists
                // value.
                if ( GetComponentInParent<Plant>() != null ) {
                    _beehiveExists = HelperMethods.Random.NextFloat( 0f, 1f ) <= this.chanceToExist;
                }
            }

            gameObject.SetActive( _beehiveExists );

            if ( _beehiveExists ) {
                if ( s_timeOfDay == null ) {
                    s_timeOfDay = FindObjectOfType<TOD_Sky>();
                }

                // Reloaded if the cache is missing or empty; both prefabs go into one shared array
                // that SpawnBee picks from at random.
                if ( s_beePrefabs == null || s_beePrefabs.Length == 0 ) {
                    s_beePrefabs = new[] {
                        Resources.Load<GameObject>( "Bee1" ), Resources.Load<GameObject>( "Bee2" )
                    };
                }

                // Seconds between releases for this hive, drawn once between 5 and 120 and reused
                // after every release.
                _elapsedTarget = HelperMethods.Random.NextFloat( BEE_RELEASE_MINTIME, BEE_RELEASE_MAXTIME );

                if ( this._inApiary == false ) {
                    AllHives.Add( this );
                }
            }
        }

        /// <summary>
        /// Runs Start again after loading so the caches, release timer and AllHives membership are
        /// restored; the existence roll repeats only if _init is still false.
        /// </summary>
        [OnLateDeserialized]
        public void OnLateDeserialize( System.Runtime.Serialization.StreamingContext context ) {
            Start();
        }

        private void OnDisable() {
            DespawnBees();
            AllHives.Remove( this );
        }

        private void Update() {
            if ( !_beehiveExists ) {
                DisableHive();
            }

            if ( s_timeOfDay != null ) {
                // Bees fly only from hour 6 through hour 19 inclusive; outside that window
                // DespawnBees runs every frame and does nothing once the list is empty.
                if ( s_timeOfDay.Cycle.Hour >= START_HOUR && s_timeOfDay.Cycle.Hour <= END_HOUR ) {
                    _elapsed += Time.deltaTime;

                    // The timer resets even when the global limit blocks a spawn, so a blocked
                    // hive waits another full interval before trying again.
                    if ( _elapsed >= _elapsedTarget ) {
                        _elapsed = 0f;

                        if ( this._inApiary ) {
                            if ( s_apiaryBeeCount < Engine.GameProperties.GlobalApiaryBeeLimit ) {
                                SpawnBee();
                            }
                        } else {
                            if ( s_beeCount < Engine.GameProperties.GlobalBeeLimit ) {
                                SpawnBee();
                            }
                        }
                    }
                }
                else {
                    DespawnBees();
                }
            }
        }

        private void SpawnBee() {
            var bee = Instantiate( s_beePrefabs[HelperMethods.Random.Next( s_beePrefabs.Length )] );
            bee.transform.position = transform.position;

            var steering = bee.GetComponent<BeeSteering>();
            // Each steering value gets its own random factor from 0.75 to 1.25, so a base max
            // speed of 4 yields a bee between 3 and 5.
            var acc      = Engine.GameProperties.BeeAccelerationRate * HelperMethods.Random.NextFloat( 0.75f, 1.25f );
            var min      = Engine.GameProperties.BeeMinSpeed * HelperMethods.Random.NextFloat( 0.75f, 1.25f );
            var max      = Engine.GameProperties.BeeMaxSpeed * HelperMethods.Random.NextFloat( 0.75f, 1.25f );
            steering.Setup( acc, min, max, gameObject.transform );

            if ( this._inApiary ) {
                s_apiaryBeeCount++;
            }
            else {
                s_beeCount++;
            }

            this._bees.Add( bee );

            RendererManager.Instance.Track( bee );
        }

        /// <summary>
        /// Subtracts the whole list from the matching counter before destroying, which keeps the
        /// static totals equal to the bees still alive across all hives.
        /// </summary>
        public void DespawnBees() {
            if ( this._bees.Count > 0 ) {
                if ( this._inApiary ) {
                    s_apiaryBeeCount -= this._bees.Count;
                }
                else {
                    s_beeCount -= this._bees.Count;
                }
                this._bees.ForEach( RendererManager.Instance.UnTrack );
                this._bees.ForEach( Destroy );
                this._bees.Clear();
            }
        }

        private void OnDestroy() {
            DespawnBees();
        }

        /// <summary>
        /// Clears the existence flag as well as deactivating, so the object's active state keeps
        /// matching _beehiveExists afterwards.
        /// </summary>
        public void DisableHive() {
            DespawnBees();
            _beehiveExists = false;
            gameObject.SetActive( _beehiveExists );
        }
    }
}
