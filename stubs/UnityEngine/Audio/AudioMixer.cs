// Stand-in for UnityEngine.Audio.AudioMixer and AudioMixerGroup (Unity engine; not available here). The mixer keeps its exposed values; no sound is made.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> values = new Dictionary<string, float>();

        public bool SetFloat(string name, float value)
        {
            values[name] = value;
            return true;
        }

        // The game calls it with the name alone and takes the value back; an unset value reads 0 (0 dB).
        public float GetFloat(string name)
        {
            float value;
            values.TryGetValue(name, out value);
            return value;
        }
    }

    public class AudioMixerGroup : Object
    {
        private AudioMixer m_AudioMixer;

        // A group always belongs to a mixer: one is made on first use if none was given.
        public AudioMixer audioMixer
        {
            get
            {
                if (m_AudioMixer == null)
                    m_AudioMixer = new AudioMixer();
                return m_AudioMixer;
            }
            set { m_AudioMixer = value; }
        }
    }
}
