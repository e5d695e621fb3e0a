/*
 * Asset that maps disease names to definitions, building its lookup when Unity enables the asset.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Code.Disease
{
    [CreateAssetMenu]
    public class DiseaseRegister : ScriptableObject
    {
        [SerializeField]
        DiseaseDefinition[] _diseases;

        Dictionary<string, DiseaseDefinition> _diseaseLookup;

        public DiseaseDefinition this[string diseaseName]
        {
            get
            {
                // Throws for an unknown name, so callers check IsDefined first.
                return _diseaseLookup[diseaseName];
            }
        }

        void OnEnable()
        {
            if (_diseases != null)
            {
                // Keyed by each definition's Name; duplicate names make ToDictionary throw, and
                // with no array the lookup stays null.
                _diseaseLookup = _diseases.ToDictionary(d => d.Name, d => d);
            }
        }

        public bool IsDefined(string diseaseName)
        {
            return _diseaseLookup.ContainsKey(diseaseName);
        }
    }
}
