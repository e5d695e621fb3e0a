using UnityEngine;

namespace Assets.Code.UI.Speech
{
    /// <summary>
    /// Keeps a speech bubble turned towards the camera it is given.
    /// </summary>
    public class LookAtController : MonoBehaviour
    {
        public GameObject target;

        private void LateUpdate()
        {
            if (target != null)
                transform.rotation = target.transform.rotation;
        }
    }
}
