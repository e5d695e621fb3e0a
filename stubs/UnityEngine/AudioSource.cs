// Stand-in for UnityEngine.AudioSource (Unity engine; not available here). Keeps whether it is playing; no sound is made.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public bool isPlaying { get; private set; }

        public void Play()
        {
            // Stays true until Stop, unlike Unity, where it turns false when the clip ends.
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
        }

        public void PlayOneShot(AudioClip clip)
        {
        }
    }
}
