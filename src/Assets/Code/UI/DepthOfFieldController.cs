/*
 * Each frame, eases the depth-of-field focal length toward a target set by the RTS camera's
 * distance.
 */
using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace Assets.Code.UI
{
    class DepthOfFieldController : MonoBehaviour
    {
        private DepthOfField dof;
        private RtsVoxelCamera rtsCamera;
        private float targetFocusDistance;
        private float defaultFocusDistance;
        public float FocusSpeed = 0.2f;

        private void Awake()
        {
            dof = GetComponent<DepthOfField>();
            rtsCamera = GetComponent<RtsVoxelCamera>();

            defaultFocusDistance = dof.focalLength;
        }

        private void Update()
        {
            float distanceFromCamera = rtsCamera.Distance;
            float distanceFromMax = Mathf.Clamp01((float)distanceFromCamera / (float)(rtsCamera.MaxDistance / 3));

            // For example, if MaxDistance / 3 is 10 and Distance is 5, the target is half the
            // default. At a distance of 2 or less, the target is fixed at 2.5.
            targetFocusDistance = distanceFromCamera <= 2
                ? 2.5f
                : defaultFocusDistance * distanceFromMax;;

            // Each frame the focal length moves a deltaTime × FocusSpeed fraction of the remaining
            // gap, so it approaches the target gradually.
            dof.focalLength = Mathf.Lerp(dof.focalLength, targetFocusDistance, Time.deltaTime * FocusSpeed);
        }
    }
}
