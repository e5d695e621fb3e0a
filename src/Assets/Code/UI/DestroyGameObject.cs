/*
 * Destroys its own GameObject on a right click while the pointer is over it and input is in normal
 * mode, first playing a clip on the shared UI audio source.
 */
using UnityEngine;
using static Assets.Code.Utility.Engine;

namespace Assets.Code.UI
{
    public class DestroyGameObject : MonoBehaviour
    {
        private bool over;
        [SerializeField]
        private AudioClip playOnDestroy;

        private void Update()
        {
            // Mouse button 1 is the right button, and the hover flag is set only through MouseOver
            // and MouseExit.
            if (over && Controls.Instance.InputMode == Utility.InputMode.Normal && Input.GetMouseButtonDown(1))
            {
                UIAudioSource.PlayOneShot(playOnDestroy);
                Destroy(gameObject);
            }
        }

        public void MouseOver()
        {
            over = true;
        }

        public void MouseExit()
        {
            over = false;
        }
    }
}
