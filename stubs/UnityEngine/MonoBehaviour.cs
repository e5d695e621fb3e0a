// Stand-in for UnityEngine.MonoBehaviour (Unity engine; not available here).
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return UnityPlayer.StartCoroutine(this, routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            UnityPlayer.StopCoroutines(this, routine);
        }
    }
}
