/*
 * Moves a bee in short flights around a hive. It picks a random point near the hive, turns toward
 * it gradually and eases its speed toward a random target speed. On arrival it hovers for 0.5 to 3
 * seconds before picking the next point. Setup must be called first; until then the minimum and
 * maximum speeds are 0, so the target speed is 0 and the bee does not move.
 */
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.Animals
{
    /// <summary>
    /// Flies a bee from point to point around its hive, hovering a moment at each.
    /// </summary>
    internal class BeeSteering : MonoBehaviour
    {
        private float _acceleration;
        private float _minSpeed;
        private float _maxSpeed;
        private float _velocity;
        private float _targetVelocity;
        private Transform _hive;

        private Vector3 _direction = Vector3.forward;
        private Vector3 _target;
        private bool _hasTarget;
        private float _waiting;

        public void Setup(float acc, float min, float max, Transform hive)
        {
            _acceleration = acc;
            _minSpeed = min;
            _maxSpeed = max;
            _hive = hive;
        }

        private void Update()
        {
            if (_waiting > 0f)
            {
                _waiting -= Time.deltaTime;
                return;
            }

            if (!_hasTarget)
            {
                FindNewTarget();
            }

            var toTarget = _target - transform.position;
            if (toTarget.sqrMagnitude >= 0.001f)
            {
                // Lerping the direction instead of snapping it makes the bee curve toward the
                // target at BeeTurnSpeed.
                _direction = Vector3.Lerp(_direction, toTarget.normalized, Time.deltaTime * Engine.GameProperties.BeeTurnSpeed).normalized;
                transform.localRotation = Quaternion.LookRotation(_direction);
            }

            _velocity = Mathf.Lerp(_velocity, _targetVelocity, Time.deltaTime * _acceleration);
            var newPosition = transform.position + _direction * _velocity * Time.deltaTime;

            // Arrival means within about 0.22 units (the square root of 0.05) of the target,
            // checked for both the current and the next position, so the bee stops instead of
            // stepping past it.
            if ((newPosition - _target).sqrMagnitude <= 0.05f || toTarget.sqrMagnitude <= 0.05f)
            {
                _hasTarget = false;
                _waiting = HelperMethods.Random.NextFloat(0.5f, 3f);
            }
            else
            {
                transform.position = newPosition;
            }
        }

        private void FindNewTarget()
        {
            // Without a hive the bee wanders around its current position, so its area drifts with
            // each flight.
            var centre = _hive != null ? _hive.position : transform.position;
            var range = Engine.GameProperties.BeeHuntRange;
            _target = centre + new Vector3(
                HelperMethods.Random.NextFloat(-range, range),
                HelperMethods.Random.NextFloat(-1f, 1f),
                HelperMethods.Random.NextFloat(-range, range));
            _targetVelocity = HelperMethods.Random.NextFloat(_minSpeed, _maxSpeed);
            _hasTarget = true;
        }
    }
}
