// Stand-in for MirzaBeig.Gameplay.DestroyAfterTime (MirzaBeig asset; not available here). Destroys its GameObject `time` seconds after it starts.
using UnityEngine;

namespace MirzaBeig.Gameplay
{
    public class DestroyAfterTime : MonoBehaviour
    {
        public float time = 2f;

        private float elapsed;

        private void Update()
        {
            elapsed += Time.deltaTime;
            if (elapsed >= time)
            {
                Destroy(gameObject);
            }
        }
    }
}
