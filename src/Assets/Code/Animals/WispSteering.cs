/*
 * Flies an object toward randomly picked empty terrain points and pulses its child light between
 * two intensities. Setup supplies the speeds, pulse rate and light, and Start then launches two
 * coroutines: one for the light and one that picks the first target. Each frame, Update steers
 * direction toward the target and then moves along it. When the target is reached or the next step
 * leaves loaded empty terrain, FindNewTarget picks a new target and a new cruising speed.
 */
using UnityEngine;
using Assets.Code.Entities;
using Assets.Code.Library;
using Assets.Code.Utility;

namespace Assets.Code.Animals
{
    public class WispSteering : MonoBehaviour
    {
        private float acceleration;
        private float minSpeed;
        private float maxSpeed;
        private float pulseRate;

        /// <summary>
        /// Starts at zero and is eased toward targetVelocity. targetVelocity stays zero until
        /// FindNewTarget succeeds, so the wisp holds still at first.
        /// </summary>
        private float velocity;
        private float targetVelocity;
        private const float TURN_SPEED = 2.0f;
        private const float HUNT_RANGE = 30.0f;

        private const float MIN_LIGHT_INTENSITY = 0.3f;
        private const float MAX_LIGHT_INTENSITY = 1.0f;

        private Vector3 direction;
        private Vector3 target;
        private Light pulseLight;

        /// <summary>
        /// Pulsate reads pulseLight from its first frame, so Setup has to run before Start.
        /// </summary>
        public void Setup(float acc, float min, float max, float pulse)
        {
            pulseLight = GetComponentInChildren<Light>();

            acceleration = acc;
            minSpeed = min;
            maxSpeed = max;
            pulseRate = pulse;
        }

        void Start()
        {
            StartCoroutine(Pulsate());
            StartCoroutine(FindNewTarget());
        }

        private System.Collections.IEnumerator Pulsate()
        {
            int dir = 1;
            float dt = 0.0f;

            while (true)
            {
                // dt starts at 0, which is below the minimum. It is clamped to 0.3 and the
                // direction flips, then flips back, so the pulse effectively begins at the
                // minimum. With pulseRate 0.7, one ramp from 0.3 to 1.0 takes one second.
                dt += Time.deltaTime * dir * pulseRate;
                pulseLight.intensity = dt;

                if (pulseLight.intensity >= MAX_LIGHT_INTENSITY)
                {
                    dt = MAX_LIGHT_INTENSITY;
                    pulseLight.intensity = MAX_LIGHT_INTENSITY;
                    dir = -dir;
                }
                else if (pulseLight.intensity <= MIN_LIGHT_INTENSITY)
                {
                    dt = MIN_LIGHT_INTENSITY;
                    pulseLight.intensity = MIN_LIGHT_INTENSITY;
                    dir = -dir;
                }

                yield return null;
            }
        }

        void Update()
        {
            Turn(Time.deltaTime);
            Move(Time.deltaTime);
        }

        private void Accelerate(float deltaTime)
        {
            // This is a frame-rate scaled ease, not a fixed rate. With acceleration 2 at 60 fps,
            // each frame closes about 3.3% of the remaining gap; a factor above 1 clamps to the
            // target.
            velocity = Mathf.Lerp(velocity, targetVelocity, deltaTime * acceleration);
        }

        private void Turn(float deltaTime)
        {
            Vector3 vec = target - transform.position;
            // Below about 0.03 units of distance, normalizing the vector is unreliable, so the
            // heading is left unchanged.
            if (vec.sqrMagnitude >= 0.001f)
            {
                // With TURN_SPEED 2 at 60 fps, about 3.3% of the angle gap closes each frame, so
                // turns are gradual curves.
                direction = Vector3.Lerp(direction, vec.normalized, deltaTime * TURN_SPEED);
            }
        }

        private void FaceDir()
        {
            transform.localRotation = Quaternion.LookRotation(direction);
        }

        private void Move(float deltaTime)
        {
            Vector3 newPos = transform.position + (direction * velocity * deltaTime);
            // A squared distance of 0.05 means about 0.22 units of actual distance.
            if ((newPos - target).sqrMagnitude <= 0.05)
            {
                StartCoroutine(FindNewTarget());
            }
            else
            {
                // The step is only committed if it lands in a loaded chunk on an empty block.
                // Otherwise the wisp stays put, keeps its velocity and re-targets.
                var coord = newPos.ToCoordinate();
                if (Utility.Engine.TerrainEntity.CheckStatus(coord) == ChunkState.HasTerrain)
                {
                    if (Utility.Engine.TerrainEntity[coord].Empty)
                    {
                        transform.position = newPos;
                        Accelerate(deltaTime);
                    }
                    else
                    {
                        StartCoroutine(FindNewTarget());
                    }
                }
                else
                {
                    StartCoroutine(FindNewTarget());
                }
            }
        }

        private System.Collections.IEnumerator FindNewTarget()
        {
            bool valid = false;

            do
            {
                // Each frame tries up to 25 points in a ±30 unit cube around the current position.
                // If none is loaded and empty, it yields and tries again next frame, spreading the
                // cost.
                for (int i = 0; i < 25; ++i)
                {
                    target = transform.position + new Vector3(HelperMethods.Random.NextFloat(-HUNT_RANGE, HUNT_RANGE), HelperMethods.Random.NextFloat(-HUNT_RANGE, HUNT_RANGE), HelperMethods.Random.NextFloat(-HUNT_RANGE, HUNT_RANGE));
                    var coord = target.ToCoordinate();
                    var block = Utility.Engine.TerrainEntity[coord];
                    if (Utility.Engine.TerrainEntity.CheckStatus(coord) == ChunkState.HasTerrain && block.Empty)
                    {
                        valid = true;
                        break;
                    }
                }
                yield return null;
            }
            while (!valid);

            // The new cruising speed is drawn only after a valid target is found. Accelerate then
            // eases toward it.
            targetVelocity = HelperMethods.Random.NextFloat(minSpeed, maxSpeed);
        }
    }
}
