using Assets.Code.Attributes;
using Assets.Code.Audio;
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.Behaviour
{
    //Plays sounds for animals
    [RequireComponent(typeof(AudioSource))]
    public class AnimalSoundController : MonoBehaviour
    {
        private AudioSource audioSource;
        private ActionSoundBank soundBank;

        //Delay between checking random chance
        private float elapsed = 0f;
        public float randomWeight = 0.01f;
        public float randomFreq = 4f;
        // Use this for initialization
        void Start()
        {
            audioSource = GetComponent<AudioSource>();

            // With no register, or no bank named after the animal type plus "Talk", the component
            // turns itself off so Update never reaches a missing bank.
            if (Engine.ActionSoundRegister == null || !Engine.ActionSoundRegister.ActionBanks.TryGetValue(GetComponent<AnimalInfo>().AnimalType + "Talk", out soundBank))
            {

                this.enabled = false;

            }
        }

        // Update is called once per frame
        void Update()
        {

            elapsed += Time.deltaTime;

            // One roll every randomFreq seconds; at the defaults (4 s, 0.01) that averages one
            // sound about every 400 seconds.
            if (elapsed >= randomFreq)
            {

                elapsed = 0f;

                //Check if we should play a random sound
                if (HelperMethods.Random.NextDouble() < randomWeight)
                {
                    PlaySound();
                }

            }
        }


        //Actually play
        private void PlaySound()
        {
            audioSource.PlayOneShot(RandomSFX());
        }

        //Choose random clip
        private AudioClip RandomSFX()
        {
            // The bank's clip array must not be empty.
            var rnd = HelperMethods.Random.Next(soundBank.clips.Length);

            return soundBank.clips[rnd];
        }
    }
}
