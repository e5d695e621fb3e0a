/*
 * Builds a lookup at Awake from inspector-assigned particle definitions, keyed by their
 * actionOccuring string, for other code to fetch an effect prefab by action name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code.Attributes
{
    public class ParticleRegister : MonoBehaviour
    {

        [SerializeField]
        private ParticleDefinition[] registeredParticles;
        private Dictionary<string, ParticleDefinition> particleEffects = new Dictionary<string, ParticleDefinition>();

        public Dictionary<string, ParticleDefinition> ParticleEffects
        {
            get { return particleEffects; }
        }

        void Awake()
        {
            foreach (var particle in registeredParticles)
            {
                // Dictionary.Add throws on a repeated key, so each actionOccuring must be unique.
                particleEffects.Add(particle.actionOccuring, particle);
            }
        }
    }

    [System.Serializable]
    public class ParticleDefinition
    {
        public string actionOccuring;
        public GameObject prefab;
    }
}
