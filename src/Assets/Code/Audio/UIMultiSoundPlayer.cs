/*
 * Plays one randomly chosen clip through the assigned audio source, but only while the linked UI
 * element is interactable.
 */
using Assets.Code.Utility;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.Audio
{
    class UIMultiSoundPlayer : MonoBehaviour
    {
        [SerializeField]
        private AudioSource audioSource;
        [SerializeField]
        private AudioClip[] clips;

        [SerializeField]
        private Selectable uiComponent;

        public void PlayRandom()
        {

            if (uiComponent.interactable)
            {
                // The index falls in 0 to clips.Length-1, so each clip is equally likely.
                var rnd = HelperMethods.Random.Next(clips.Length);

                audioSource.PlayOneShot(clips[rnd]);

            }

        }

    }
}
