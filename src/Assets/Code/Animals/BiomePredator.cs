/*
 * Predator variant confined to one biome: it picks roaming destinations only inside that biome and
 * treats prey as valid only while the prey stands in it.
 */
using System;
using Assets.Code.Library;
using Assets.Code.TerrainGeneration;
using Assets.Code.Utility;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.Animals {
    internal class BiomePredator : Predator {
        [Tooltip( "The biome this predator must stay within" )]
        [JsonIgnore]
        [SerializeField]
        private Biome _biome;

        [JsonIgnore] [SerializeField] private int _roamRadius = 8;

        /// <summary>
        /// Tries up to 32 random columns within _roamRadius of the current position, accepting the
        /// first one inside the world whose top terrain block lies in the biome; if every try
        /// fails, the predator's own coordinate is returned so it stays put.
        /// </summary>
        protected override Coordinate FindTarget() {
            var found = false;
            var origin = transform.position.ToCoordinate();
            var dest = origin;
            var counter = 0;

            do {
                // compute random location
                var x = origin.X + HelperMethods.Random.Next( -_roamRadius, _roamRadius );
                var z = origin.Z + HelperMethods.Random.Next( -_roamRadius, _roamRadius );

                var c = new Coordinate( x, origin.Y, z );

                if ( Engine.InWorld( c ) ) {
                    found = HelperMethods.FindTopTerrainBlock( x, z, out dest ) &&
                            Engine.BiomeManager.ComputeBiome( dest ).Biome == _biome;
                    // Raised one block so the destination is the space above the surface block; a
                    // failed search resets dest to origin after the loop anyway.
                    dest += Coordinate.Up;
                }

                counter++;
            } while ( !found && counter < 32 );

            if ( !found ) {
                dest = origin;
            }

            return dest;
        }

        protected override bool IsValidLocation( Vector3 pos ) {
            return Engine.BiomeManager.ComputeBiome( pos.ToCoordinate() ).Biome == _biome;
        }

        /// <summary>
        /// Prey stays a valid target only while its position computes to this predator's biome.
        /// </summary>
        protected override bool IsTargetStillValid() {
            return IsValidLocation( _targetPrey.transform.position );
        }
    }
}
