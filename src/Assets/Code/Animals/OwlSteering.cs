/*
 * Drives one owl through a loop of picking a sitting point, flying to it and resting there. Setup
 * must be called after spawning to supply acceleration and speed limits and to fetch ActionsTaken,
 * which Move uses every frame. Update steps a small state machine: NeedsTarget chooses a random
 * emitter and sitting point and switches to Flying; Flying turns, faces and moves toward the
 * target until it arrives; Sitting counts down 10 seconds before a new target is needed.
 */
using System;
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Library;
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.Animals {
    internal class OwlSteering : MonoBehaviour {
        private enum OwlStatus {
            Sitting,
            NeedsTarget,
            Flying
        }

        private                 OwlStatus         _owlStatus = OwlStatus.NeedsTarget;

        private float _acceleration;
        private float _minSpeed;
        private float _maxSpeed;
        private float _velocity;
        private float _targetVelocity;

        private Vector3   _direction;
        private Vector3   _target;

        private ActionsTaken _actionsTaken;

        private float _waiting;


        public void Setup( float acc, float min, float max ) {
            _acceleration = acc;
            _minSpeed     = min;
            _maxSpeed     = max;

            _actionsTaken = GetComponent< ActionsTaken >();
        }

        private void Update() {
            switch ( _owlStatus ) {
                case OwlStatus.Sitting:
                    _waiting -= Time.deltaTime;
                    
                    if (_waiting <= 0.0f)
                    {
                        _owlStatus = OwlStatus.NeedsTarget;
                    }
                    break;
                
                case OwlStatus.NeedsTarget:
                    FindNewTarget();
                    this._owlStatus = OwlStatus.Flying;
                    break;
                
                case OwlStatus.Flying:
                    Turn( Time.deltaTime);
                    FaceDir();
                    Move( Time.deltaTime );
                    break;
            }
        }

        /// <summary>
        /// Velocity eases toward the target speed by a fraction deltaTime times _acceleration of
        /// the gap; with acceleration 2.5 at 60 frames per second about 4% of the gap closes each
        /// frame.
        /// </summary>
        private void Accelerate( float deltaTime ) {
            _velocity = Mathf.Lerp( _velocity, _targetVelocity, deltaTime * _acceleration );
        }

        private void Turn( float deltaTime ) {
            var newDir = _target - transform.position;

            // Turning is skipped when practically at the target, since a near-zero vector gives no
            // usable direction; the turn rate comes from the bee turn speed setting.
            if (newDir.sqrMagnitude >= 0.001f) {
                _direction = Vector3.Lerp(_direction, newDir.normalized, deltaTime * Engine.GameProperties.BeeTurnSpeed);
            }
        }

        private void Move( float deltaTime ) {
            var newPosition = transform.position + ( _direction * _velocity * deltaTime );

            // Arrival when the next position would be within about 0.22 units (squared distance
            // 0.05); the owl then stays where it is, rests 10 seconds and reports Idle.
            if ( ( newPosition - _target ).sqrMagnitude <= 0.05f ) {
                _owlStatus = OwlStatus.Sitting;
                _waiting   = 10.0f;

                _actionsTaken.AddAction( "Idle" );
            }
            else {
                _actionsTaken.AddAction( "Flying" );
                
                transform.position = newPosition;
                Accelerate( deltaTime );
            }
        }

        private void FaceDir() {
            transform.localRotation = Quaternion.LookRotation( _direction );
        }

        private void FindNewTarget() {
            // Shuffles emitters by random GUID keys and takes the first non-null one, so an owl
            // can fly to any emitter, not only its own; with no emitter left First throws.
            var emitter = OwlEmitter.AllEmitters.OrderBy( b => Guid.NewGuid() )
                                    .First( e => e != null );

            // The same random ordering picks one of that emitter's sitting points, and a new
            // cruise speed is drawn for each flight while the current velocity carries over.
            _target = emitter.SittingPoints.OrderBy( b => Guid.NewGuid() ).First().transform.position;
            this._targetVelocity = HelperMethods.Random.NextFloat( _minSpeed, _maxSpeed );
        }
    }
}
