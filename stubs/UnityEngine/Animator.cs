// Stand-in for UnityEngine.Animator, AnimatorStateInfo and AnimatorClipInfo (Unity engine; not available here).
// It keeps the state last played (as a clip of the same name), its normalized time and its parameters; nothing moves.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private static readonly Dictionary<int, string> hashNames = new Dictionary<int, string>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();
        private string stateName;
        private float normalizedTime;

        // FNV-1a: the same number for the same name on every run.
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name)
                hash = (hash ^ c) * 16777619;
            hashNames[(int)hash] = name;
            return (int)hash;
        }

        /// <summary>
        /// The layer argument is ignored here: one state is kept for the whole animator, whereas
        /// Unity keeps one per layer.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (this.stateName != stateName || !float.IsNegativeInfinity(normalizedTime))
                this.normalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
            this.stateName = stateName;
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            string name;
            Play(hashNames.TryGetValue(stateNameHash, out name) ? name : stateNameHash.ToString(), layer, normalizedTime);
        }

        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset)
        {
            // Jumps straight to the state with no blend, unlike Unity, which fades over the given
            // transition duration.
            Play(stateHashName, layer, normalizedTimeOffset);
        }

        /// <summary>
        /// Empty here; in Unity it ends the recorder's playback mode.
        /// </summary>
        public void StopPlayback()
        {
        }

        public void Rebind()
        {
            stateName = null;
            normalizedTime = 0f;
        }

        // Advances the current state, taking every clip as one second long.
        public void Update(float deltaTime)
        {
            normalizedTime += deltaTime;
        }

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            return new AnimatorStateInfo { normalizedTime = normalizedTime };
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            if (stateName == null)
                return new AnimatorClipInfo[0];
            AnimationClip clip;
            if (!clips.TryGetValue(stateName, out clip))
            {
                clip = new AnimationClip { name = stateName };
                clips.Add(stateName, clip);
            }
            return new[] { new AnimatorClipInfo { clip = clip } };
        }
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; set; }
    }
}
