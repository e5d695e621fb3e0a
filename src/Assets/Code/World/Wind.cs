/*
 * Generates a randomly changing wind speed and direction on the network owner and sends them to
 * the other clients by RPC. Awake picks a first target and delay, and Update then eases WindSpeed
 * toward that target and picks a new one once the delay has passed. NetworkStart disables the
 * component on non-owners, so those clients only take values through SyncWindSpeed and SyncDir.
 * AffectWater scales the water material's bump direction and distortion by the current wind speed.
 */
using BeardedManStudios.Network;
using Newtonsoft.Json;
using UnityEngine;
using Random = UnityEngine.Random;
using Assets.Code.Utility;

namespace Assets.Code.World
{
    /// <summary>
    ///     This class handles the wind speed and direction.
    ///     This includes the water that is affected by it.
    /// </summary>
    public class Wind : SimpleNetworkedMonoBehavior
    {
        private const string _BumpDirection = "_BumpDirection";

        private const string _DistortParams = "_DistortParams";


        [JsonIgnore]
        [SerializeField]
        private Material waterMaterial;

        private Vector4 originalDistortParams;

                [SerializeField]
        private float windSpeedFactor = 1;

        [SerializeField]
        private float waterSpeedFactor = 20;

        public float WindSpeed
        {
            get { return windSpeed; }
            private set { windSpeed = value; }
        }

        public Vector3 WindDirection
        {
            get { return windDirection; }
            private set { windDirection = value; }
        }

        // current wind speed
        [SerializeField] private float windSpeed;

        [SerializeField] private float last;
        [SerializeField] private float target;

        [SerializeField] private int secondsTillNextUpdate;

        [SerializeField] private Vector3 windDirection;

        [SerializeField] private float elapsed;
        private float rpcTimer;
        private Vector4 originalBumpDirection;
        private Vector4 currentDistortParams;

        protected override void NetworkStart()
        {
            base.NetworkStart();

            // A disabled component gets no Update calls, so only the owner picks new targets and
            // sends RPCs.
            if (!IsOwner)
                enabled = false;
        }

        // Run on owner
        private void Update()
        {
            elapsed += Time.deltaTime;
            rpcTimer += Time.deltaTime;
            if (elapsed >= secondsTillNextUpdate)
            {
                elapsed = 0;
                // The new ramp starts from the old target, so the speed does not jump when the
                // target changes.
                last = target;
                UpdateWindSpeed();
                UpdateDelay();
            }
            else
            {
                // The ramp lasts five seconds. For example, at elapsed 2.5 the speed is halfway
                // between last and target, and from elapsed 5 on it stays at target.
                float lerp = elapsed / 5;
                lerp = Mathf.Clamp(lerp, 0, 1);
                WindSpeed = Mathf.Lerp(last, target, lerp);

                // This branch runs on every frame between updates, so other clients receive the
                // speed about every three seconds, even after the ramp has finished.
                if (rpcTimer > 3.0f)
                {
                    rpcTimer = 0;
                    URPC("SyncWindSpeed", NetworkReceivers.Others, WindSpeed);
                }
            }
        }

        [BRPC]
        private void SyncWindSpeed(float w)
        {
            windSpeed = w;
        }

        private void UpdateDelay()
        {
            secondsTillNextUpdate = HelperMethods.Random.Next(5, 100);
        }

        private void Awake()
        {
            // Starting from zero makes the first ramp rise from calm air.
            last = 0.0f;
            UpdateWindSpeed();
            UpdateDelay();
        }

        private void UpdateWindSpeed()
        {
            target = (float)HelperMethods.Random.NextDouble();
            // The floor of 0.05 keeps the wind from ever becoming fully still.
            if (target < 0.05f)
                target = 0.05f;

            // Each component is ±1, so the direction is one of four diagonals with length about
            // 1.41 and is not normalised.
            WindDirection = new Vector3(HelperMethods.Random.NextDouble() < 0.5 ? 1 : -1, 0,
                HelperMethods.Random.NextDouble() < 0.5 ? 1 : -1);
    
            URPC("SyncDir", NetworkReceivers.Others, WindDirection);
        }

        [BRPC]
        private void SyncDir(Vector3 d)
        {
            windDirection = d;
        }

        private void GetOriginalValues()
        {
            originalBumpDirection = waterMaterial.GetVector(_BumpDirection);
            originalDistortParams = waterMaterial.GetVector(_DistortParams);
            // This must run before AffectWater. Otherwise currentDistortParams stays all zero and
            // the material's y, z and w distortion values get overwritten with zero.
            currentDistortParams = originalDistortParams;
        }

        private void AffectWater()
        {
            // With windSpeed 0.5 and factors 1 and 20, size is 10.5 and the distortion x value
            // becomes 210.
            var size = 10 + windSpeed*windSpeedFactor;

            waterMaterial.SetVector(_BumpDirection, windDirection*size);
            currentDistortParams.x = size*waterSpeedFactor;
            waterMaterial.SetVector(_DistortParams, currentDistortParams);
        }
    }
}
