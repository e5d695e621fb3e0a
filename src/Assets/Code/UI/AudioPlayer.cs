/*
 * Plays the serialized open or close clip once through the engine's shared UI audio source; an
 * unassigned clip makes the matching call do nothing.
 */
using UnityEngine;
using Assets.Code.Utility;

namespace Assets.Code.UI {
    public class AudioPlayer : MonoBehaviour {
        [SerializeField]
        private AudioClip openPanel;
        [SerializeField]
        private AudioClip closePanel;

        public void PlayOpen() {
            if (openPanel != null) {
                Engine.UIAudioSource.PlayOneShot(openPanel);
            }
        }

        public void PlayClose() {
            if (closePanel != null) {
                Engine.UIAudioSource.PlayOneShot(closePanel);
            }
        }
    }
}
