using System;
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.UI
{
    /// <summary>
    /// Strategy camera: orbits a point on the terrain at a distance, within the world's extents.
    /// Panning, zooming and rotating are driven by RtsVoxelCameraKeys and RtsVoxelCameraMouse.
    /// </summary>
    public class RtsVoxelCamera : MonoBehaviour
    {
        /// <summary>
        /// Marker placed at the point looked at (optional)
        /// </summary>
        public Transform CameraTarget;

        public float MinDistance = 2f;
        public float MaxDistance = 120f;
        public float LookAtHeightOffset = 1f;
        public float Tilt = 50f;
        public float HeightSmoothing = 8f;

        /// <summary>
        /// Returns the height of the ground at (x, z); the look-at point follows it
        /// </summary>
        public Func<float, float, float> GetTerrainHeight;

        [SerializeField]
        private Vector3 lookAt;
        [SerializeField]
        private float distance = 30f;
        [SerializeField]
        private float rotation = 45f;

        private bool hasExtents;
        private Vector3 minExtents;
        private Vector3 maxExtents;

        public Vector3 LookAt
        {
            get { return CameraTarget != null ? CameraTarget.position : lookAt; }
            set
            {
                lookAt = ClampToExtents(value);
                if (CameraTarget != null)
                    CameraTarget.position = lookAt;
            }
        }

        public float Distance
        {
            get { return distance; }
            set { distance = Mathf.Clamp(value, MinDistance, MaxDistance); }
        }

        public float Rotation
        {
            get { return rotation; }
            set { rotation = ((value % 360f) + 360f) % 360f; }
        }

        /// <summary>
        /// Limits the look-at point to the generated world
        /// </summary>
        public void SetExtents()
        {
            var radius = GameSettings.WorldSizeToBlockRadius(Engine.ChunkManager.WorldSize);
            minExtents = new Vector3(-radius, 0f, -radius);
            maxExtents = new Vector3(radius, Engine.GameManager.TerrainHeight, radius);
            hasExtents = true;
            LookAt = LookAt;
        }

        /// <summary>
        /// Moves the look-at point along the ground, relative to the camera's facing
        /// </summary>
        public void Pan(float right, float forward)
        {
            var yaw = Quaternion.Euler(0f, rotation, 0f);
            LookAt = LookAt + yaw * new Vector3(right, 0f, forward);
        }

        public void Zoom(float amount)
        {
            Distance = distance - amount;
        }

        public void Rotate(float degrees)
        {
            Rotation = rotation + degrees;
        }

        private Vector3 ClampToExtents(Vector3 v)
        {
            if (!hasExtents)
                return v;

            return new Vector3(
                Mathf.Clamp(v.x, minExtents.x, maxExtents.x),
                Mathf.Clamp(v.y, minExtents.y, maxExtents.y + LookAtHeightOffset),
                Mathf.Clamp(v.z, minExtents.z, maxExtents.z));
        }

        private void LateUpdate()
        {
            var target = LookAt;
            if (GetTerrainHeight != null)
            {
                var ground = GetTerrainHeight(target.x, target.z) + LookAtHeightOffset;
                target.y = Mathf.Lerp(target.y, ground, Time.unscaledDeltaTime * HeightSmoothing);
                LookAt = target;
                target = LookAt;
            }

            distance = Mathf.Clamp(distance, MinDistance, MaxDistance);
            var orbit = Quaternion.Euler(Tilt, rotation, 0f);
            transform.rotation = orbit;
            transform.position = target - orbit * Vector3.forward * distance;
        }
    }
}
