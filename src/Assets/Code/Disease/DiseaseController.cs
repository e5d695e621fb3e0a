/*
 * Holds a creature's diseases and advances them in batches about every three seconds. Finished
 * diseases are removed, and when an uncured lethal disease ends, the creature is killed through
 * Health. Sums the unfinished diseases' modifiers for hunger, fatigue and movement.
 */
using Assets.Code.Utility;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Code.Disease
{
    public class DiseaseController : MonoBehaviour
    {
        [SerializeField]
        float _elapsed;

        [SerializeField]
        List<Disease> _diseases = new List<Disease>();
        List<Disease> _toRemove = new List<Disease>();

        public bool IsSick
        {
            get
            {
                return _diseases.Any(d => !d.Finished);
            }
        }

        public void InflictDisease(string diseaseName)
        {
            if (!Engine.DiseaseRegister.IsDefined(diseaseName))
            {
                Debug.Log("Disease Not Defined -> [" + diseaseName + "]");
                return;
            }

            // One instance per disease name; a second infection with the same name is ignored.
            bool alreadyInfected = _diseases.Any(d => d.DiseaseDef.Name == diseaseName);
            if (alreadyInfected)
            {
                return;
            }

            Disease disease = new Disease(Engine.DiseaseRegister[diseaseName]);
            _diseases.Add(disease);
        }

        void Update()
        {
            // Frame times accumulate, and the whole total, for example 3.02 seconds, is passed on
            // once it reaches 3.
            _elapsed += Time.deltaTime;

            // If we spam test like crazy, then this might be better to move to another thread.
            // Realistically, though, it is not needed.
            if (_elapsed >= 3f)
            {
                UpdateDiseases(_elapsed);
                _elapsed = 0;
            }
        }

        void UpdateDiseases(float dt)
        {
            _toRemove.Clear();

            // Finished diseases are collected and removed after the loop, since the list cannot
            // change while it is enumerated. An uncured lethal finish kills once and stops the
            // loop, so later diseases are not advanced that round.
            foreach (Disease d in _diseases)
            {
                d.Update(dt);

                if (d.Finished)
                {
                    _toRemove.Add(d);

                    if (!d.CureApplied && d.DiseaseDef.KillIfNotCured)
                    {
                        Kill("Died from " + d.DiseaseDef.FriendlyName);
                        break;
                    }
                }
            }

            foreach (Disease d in _toRemove)
            {
                _diseases.Remove(d);
            }
        }

        void Kill(string reason)
        {
            GetComponent<Attributes.Health>().Kill(reason);
        }

        public float ComputeHungerModifier()
        {
            // Hunger starts from 0 while fatigue and movement start from 1, and each adds the
            // modifier of every unfinished disease; one disease with the default 1 gives hunger 1
            // and movement 2.
            float mod = 0;
            foreach (Disease disease in _diseases)
            {
                if (!disease.Finished)
                {
                    mod += disease.DiseaseDef.HungerModifier;
                }
            }

            return mod;
        }

        public float ComputeFatigueModifier()
        {
            float mod = 1;
            foreach (Disease disease in _diseases)
            {
                if (!disease.Finished)
                {
                    mod += disease.DiseaseDef.FatigueModifier;
                }
            }

            return mod;
        }

        public float ComputeMovementModifier()
        {
            float mod = 1f;
            foreach (Disease disease in _diseases)
            {
                if (!disease.Finished)
                {
                    mod += disease.DiseaseDef.MovementModifier;
                }
            }

            return mod;
        }
    }
}
