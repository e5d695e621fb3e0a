/*
 * Each frame, copies the scene's wind speed into the attached producer's generation rate. It also
 * spins the child rotator about its forward axis at 150 degrees per second per unit of speed.
 */
using UnityEngine;

using Assets.Code.World;

using UnityStandardAssets.Utility;

namespace Assets.Code.Energy {
	public class WindTurbine : MonoBehaviour {
		private Wind wind;
		private EnergyProducer producer;
		private AutoMoveAndRotate rotator;

		private void Awake() {
			wind = FindObjectOfType<Wind>();
			producer = GetComponent<EnergyProducer>();
			rotator = GetComponentInChildren<AutoMoveAndRotate>();
		}
		private void Update() {
			producer.GenerationRate = wind.WindSpeed;
			// With a wind speed of 0.5, for example, this gives 75 degrees per second.
			rotator.rotateDegreesPerSecond.value = Vector3.forward * 150 * wind.WindSpeed;
		}
	}
}
