/*
 * Spawns snowy owls from this emitter at night and removes them during the day, under a global cap
 * on live owls. Awake caches the sky and owl prefab in static fields, collects child objects named
 * SittingPoint, draws a release interval and registers the emitter in AllEmitters, which
 * OwlSteering reads to pick landing spots. Update releases one owl each time the interval elapses
 * while the shared count is below 10, and DespawnOwls subtracts this emitter's owls from that
 * count before destroying them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.Animals {
    internal class OwlEmitter : MonoBehaviour {
        public static readonly  HashSet< OwlEmitter > AllEmitters    = new HashSet< OwlEmitter >();
        private static          int                   s_owlCount     = 0;
        private static          TOD_Sky               timeOfDay;
        private static          GameObject            _owlPrefab;
        private                 GameObject[]          _sittingPoints;
        private const           int                   GLOBAL_OWL_LIMIT     = 10;
        private const           float                 MIN_SPEED            = 2f;
        private const           float                 MAX_SPEED            = 7f;
        private const           float                 ACCELERATION_RATE    = 2.5f;
        private const           float                 RELEASE_MIN_TIME     = 5f;
        private const           float                 RELEASE_MAX_TIME     = 120f;
        /// <summary>
        /// Owls are removed from hour 5 through hour 20 inclusive, so they are only out outside
        /// that window, at night.
        /// </summary>
        private const           float                 END_HOUR             = 5f;
        private const           float                 START_HOUR           = 20f;
        private                 float                 _releaseTarget;
        private                 float                 _elapsed;
        private readonly        List< GameObject >    _owls                = new List< GameObject >();

        /// <summary>
        /// Child objects named SittingPoint, exposed so owls from any emitter can land here.
        /// </summary>
        public IEnumerable< GameObject > SittingPoints => _sittingPoints;

        private void Awake() {
            if ( timeOfDay == null ) {
                timeOfDay = FindObjectOfType<TOD_Sky>();
            }

            if ( _owlPrefab == null ) {
                _owlPrefab = Resources.Load< GameObject >( "SnowyOwl" );
            }

            this._sittingPoints = gameObject.GetAllChildren().Where( g => g.name == "SittingPoint" ).ToArray();

            // Drawn once between 5 and 120 seconds and reused after every release.
            _releaseTarget = HelperMethods.Random.NextFloat( RELEASE_MIN_TIME, RELEASE_MAX_TIME );

            AllEmitters.Add( this );
        }

        // Update is called once per frame
        private void Update() {
            if ( timeOfDay != null ) {
                if ( timeOfDay.Cycle.Hour >= END_HOUR && timeOfDay.Cycle.Hour <= START_HOUR ) {
                    DespawnOwls();
                }
                else if ( s_owlCount < GLOBAL_OWL_LIMIT ) {
                    this._elapsed += Time.deltaTime;

                    if ( this._elapsed >= _releaseTarget ) {
                        this._elapsed = 0f;

                        SpawnOwl();
                    }
                }
            }
        }

        private void SpawnOwl() {
            var owl = Instantiate( _owlPrefab );
            owl.transform.position = transform.position;

            var steering = owl.GetComponent< OwlSteering >();
            var acc      = ACCELERATION_RATE * HelperMethods.Random.NextFloat( 0.75f, 1.25f );
            var min      = MIN_SPEED * HelperMethods.Random.NextFloat( 0.75f, 1.25f );
            // Each value gets its own random factor from 0.75 to 1.25, so max speed ends between
            // 5.25 and 8.75.
            var max      = MAX_SPEED * HelperMethods.Random.NextFloat( 0.75f, 1.25f );
            steering.Setup( acc, min, max );

            s_owlCount++;

            this._owls.Add( owl );

            RendererManager.Instance.Track( owl );
        }

        private void DespawnOwls() {
            if ( this._owls.Count > 0 ) {
                // Keeps the shared count equal to the owls still alive across all emitters.
                s_owlCount -= this._owls.Count;
                this._owls.ForEach( RendererManager.Instance.UnTrack );
                this._owls.ForEach( Destroy );
                this._owls.Clear();
            }
        }

        /// <summary>
        /// Unregisters the emitter so owls no longer choose its sitting points.
        /// </summary>
        private void OnDestroy() {
            DespawnOwls();

            AllEmitters.Remove( this );
        }
    }
}
