/*
 * Ties a coal plant's smoke and its effect on nearby plants to whether the sibling EnergyProducer
 * is generating. Awake records each smoke particle system's emission rate, then silences them.
 * Every _updateRate seconds, Update restores normal growth on the plants it last affected and
 * clears that list. If the producer's GenerationRate is positive, it collects plants within
 * _smokeRadius and resumes smoke. Otherwise it stops smoke. Every frame the collected plants are
 * set to Reduced growth. OnDisable returns them to Normal.
 */
using System.Collections.Generic;
using Assets.Code.Library;
using Assets.Code.Plants;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.Energy
{
    public class CoalPowerPlant : MonoBehaviour
    {
        /// <summary>
        /// Seconds between re-scans of the area and smoke updates.
        /// </summary>
        [SerializeField] private float _updateRate = 5;
        [SerializeField] private float _smokeRadius = 16;
        [SerializeField] private float _impededGrowthRate = .25f;
        [SerializeField] private float _smokeCloudTime = 30;
        [JsonIgnore] [SerializeField] private ParticleSystem[] _smokeParticleSystems;

        private EnergyProducer producer;
        /// <summary>
        /// Seconds since the last scan; reset to 0 rather than reduced, so any overshoot past
        /// _updateRate is dropped.
        /// </summary>
        private float _elapsed;
        private int _plantLayerMask;

        private List<Plant> _affectedPlants = new List<Plant>();

        /// <summary>
        /// Emission rate of each smoke system as configured, so StartSmoke can restore it after
        /// StopSmoke sets it to 0.
        /// </summary>
        private Dictionary<ParticleSystem, float> _originalRates = new Dictionary<ParticleSystem, float>();

        private void Awake()
        {
            producer = GetComponent<EnergyProducer>();
            // One bit per layer, OR-ed together, so the overlap query hits colliders on any of
            // these three layers.
            _plantLayerMask = 1 << LayerMask.NameToLayer("Vegetable") | 1 << LayerMask.NameToLayer("Tree") | 1 << LayerMask.NameToLayer("Highlight");
            foreach (var p in _smokeParticleSystems)
            {
                _originalRates.Add(p, p.emission.rateOverTime.constantMax);
            }

            // Smoke starts off and only resumes once a scan sees the producer generating.
            StopSmoke();
        }

        private void OnDisable()
        {
            // Returns affected plants to normal growth when this component is disabled, so none
            // stay slowed.
            SetPlants(GrowthRate.Normal);
        }

        void Update()
        {
            _elapsed += Time.deltaTime;
            if (_elapsed >= _updateRate)
            {
                _elapsed = 0;

                // Restores plants before clearing the list, so a plant now out of range or no
                // longer affected is not left at Reduced.
                SetPlants(GrowthRate.Normal);
                _affectedPlants.Clear();

                if (producer.GenerationRate > 0) //Producing power
                {
                    FindPlantsToAffect();
                    StartSmoke();
                }
                else //Not converting
                {
                    StopSmoke();
                }
            }

            // Runs every frame, not only on scans, so plants stay at Reduced between scans; with
            // an empty list it does nothing.
            SetPlants(GrowthRate.Reduced);
        }

        private void StartSmoke()
        {
            _smokeParticleSystems.ForEach(p =>
                                          {
                                              var e = p.emission;
                                              // A constant curve set to the rate recorded in
                                              // Awake; the keyed lookup requires the system to be
                                              // in _smokeParticleSystems.
                                              e.rateOverTime = new ParticleSystem.MinMaxCurve(_originalRates[p]);
                                          });
        }

        private void StopSmoke()
        {
            _smokeParticleSystems.ForEach(p =>
                                          {
                                              var e = p.emission;
                                              e.rateOverTime = new ParticleSystem.MinMaxCurve(0);
                                          });
        }

        private void SetPlants(GrowthRate rate)
        {
            foreach (var p in _affectedPlants)
            {
                p.SetGrowthRate(rate);
            }
        }

        /// <summary>
        /// Static, so one 100-slot buffer is shared by all coal plants; a query fills it and is
        /// read straight away.
        /// </summary>
        static Collider[] _results = new Collider[100];
        private void FindPlantsToAffect()
        {
            // Returns at most the buffer length, so colliders beyond the first 100 are ignored.
            int num = Physics.OverlapSphereNonAlloc(transform.position, _smokeRadius, _results, _plantLayerMask);
            for (int i = 0; i < num; i++)
            {
                // A plant with several colliders in range is added once for each, so it can appear
                // more than once in the list.
                var p = _results[i].GetComponentInParent<Plant>();
                if (p != null)
                    _affectedPlants.Add(p);
            }
        }

        /// <summary>
        /// Same search as FindPlantsToAffect, but OverlapSphere allocates a new array sized to all
        /// hits, so there is no 100-collider limit.
        /// </summary>
        private void FindPlantsToAffect2()
        {
            var res = Physics.OverlapSphere(transform.position, _smokeRadius, _plantLayerMask);
            foreach (var r in res)
            {
                var p = r.GetComponentInParent<Plant>();
                if (p != null)
                    _affectedPlants.Add(p);
            }
        }
    }
}
