/*
 * Applies effects only while the attached producer reports positive generation. Each frame, two
 * separate timers advance: one periodically damages nearby plants and turns smoke on, or turns it
 * off when generation is zero, and the other periodically inflicts radiation disease on every kin.
 * Smoke emission rates are captured at startup so they can be restored later.
 */
using Assets.Code.Attributes;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Plants;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code.Energy {
	/// <summary>
	/// Controls emmissions of a nuclear power plant
	/// </summary>
	public class NuclearPowerPlant : MonoBehaviour {
		/// <summary>
		/// Shared by all instances; each overlap check counts at most 100 colliders, and any beyond
		/// that are skipped.
		/// </summary>
		private static Collider[] _results = new Collider[100];

		private EnergyProducer producer;

		[SerializeField]
		private float _updatePlantsRate = 30;
		[SerializeField]
		private float _updateKinRate = 0.5f;
		[SerializeField]
		private float _radiationRadius = 16;
		private float _affectPlantsElapsed;
		private float _affectKinElapsed;
		private int _plantLayerMask;
		/// <summary>
		/// Filled before StopSmoke zeroes the rates, so StartSmoke can restore them.
		/// </summary>
		private Dictionary<ParticleSystem, float> _originalRates = new Dictionary<ParticleSystem, float>();

		[JsonIgnore]
		[SerializeField]
		private ParticleSystem[] _smokeParticleSystems;

		private void Awake() {
			producer = GetComponent<EnergyProducer>();

			_plantLayerMask =
				1 << LayerMask.NameToLayer("Vegetable") |
				1 << LayerMask.NameToLayer("Tree") |
				1 << LayerMask.NameToLayer("Highlight");

			foreach (var ps in _smokeParticleSystems) {
				_originalRates.Add(ps, ps.emission.rateOverTime.constantMax);
			}

			// Smoke stays off until the first plant tick, up to _updatePlantsRate seconds (30 by
			// default).
			StopSmoke();
		}

		private void StartSmoke() {
			_smokeParticleSystems.ForEach(p => {
				var emission = p.emission;
				emission.rateOverTime = new ParticleSystem.MinMaxCurve(_originalRates[p]);
			});
		}

		private void StopSmoke() {
			_smokeParticleSystems.ForEach(p => {
				var emission = p.emission;
				emission.rateOverTime = new ParticleSystem.MinMaxCurve(0);
			});
		}

		private void Update() {
			_affectPlantsElapsed += Time.deltaTime;
			if (_affectPlantsElapsed >= _updatePlantsRate) {
				// Resetting to zero drops any overshoot, so ticks drift slightly later than exact
				// multiples of the rate.
				_affectPlantsElapsed = 0;
				if (producer.GenerationRate > 0) {
					DamagePlants();
					StartSmoke();
				} else {
					StopSmoke();
				}
			}

			_affectKinElapsed += Time.deltaTime;
			if (_affectKinElapsed >= _updateKinRate) {
				_affectKinElapsed = 0;
				if (producer.GenerationRate > 0) {
					FatigueKin();
				}
			}
		}

		private void FatigueKin() {
			foreach (var info in KinInfo.AllKinInfo) {
				if (info == null) continue;

				info.Disease.InflictDisease("Radiation");
			}
		}

		private void DamagePlants() {
			var ct = Physics.OverlapSphereNonAlloc(transform.position, _radiationRadius, _results, _plantLayerMask);

			for (int i = 0; i < ct; i++) {
				// The hit collider may sit on a child of the plant, so the lookup searches
				// parents.
				var plant = _results[i].GetComponentInParent<Plant>();
				if (plant != null) {
					plant.ApplyDamage(0.1f);
				}
			}

		}
	}
}
