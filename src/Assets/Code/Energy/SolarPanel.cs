/*
 * Drives an EnergyProducer's generation rate from sunlight. Once enabled, a coroutine recomputes
 * the rate every two seconds. The rate is zero before hour 6 or from hour 20 onward, and zero when
 * any block above the panel, up to the top terrain layer, is filled or reserved. Otherwise it is a
 * fixed fraction chosen by the current weather.
 */
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Utility;
using Assets.Code.World;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code.Energy {
	/// <summary>
	/// Controls the generation of an energy producer to be based on sunlight
	/// </summary>
	public class SolarPanel : MonoBehaviour {
		private EnergyProducer producer;
		private Weather weather;
		/// <summary>
		/// Reused for every blockage scan: IsBlocked resets its bounds rather than building a new
		/// iterator each time.
		/// </summary>
		private CubicIterator ci = new CubicIterator(CoordinateRange.Zero);

		private void Awake() {
			producer = GetComponent<EnergyProducer>();
			weather = UnityEngine.Object.FindObjectOfType<Weather>();
		}

		private void OnEnable() {
			StartCoroutine(UpdateGeneration());
		}

		private IEnumerator UpdateGeneration() {
			// A single wait object is reused on every pass, so the loop allocates nothing per
			// tick.
			WaitForSeconds waiter = new WaitForSeconds(2);
			while (enabled) {
				producer.GenerationRate = ComputeSunlight();
				yield return waiter;
			}
		}

		/// <summary>
		/// Compute the coefficient of sunlight that this solar panel can see
		/// </summary>
		/// <returns>0-1</returns>
		private float ComputeSunlight() {
			// Daylight is hour 6 through 19 inclusive; at hour 20 this returns 0.
			if (Engine.TimeOfDay.Hour < 6 || Engine.TimeOfDay.Hour >= 20) {
				return 0;
			}

			if (IsBlocked()) {
				return 0;
			}

			switch (weather.WeatherType) {
				case WeatherType.Sunny:
					return 1f;
				case WeatherType.Overcast:
					return 0.5f;
				case WeatherType.Foggy:
					return 0.25f;
				case WeatherType.LightRain:
					return 0.4f;
				case WeatherType.HeavyRain:
					return 0.2f;
				case WeatherType.Snowing:
					return 0.1f;
				default:
					return 1;
			}
		}

		private bool IsBlocked() {
			var coordinate = transform.position.ToCoordinate();

			var top = coordinate;
			// The column runs from one block above the panel to the highest terrain layer, so the
			// panel's own cell is never tested.
			top.Y = GameManager.Instance.TerrainHeight - 1;
			var bottom = coordinate;
			bottom.Y++; //look above this structure

			ci.Reset(bottom, top);

			foreach (var c in ci) {
				if (!Engine.TerrainEntity[c].Empty || BlockReserve.Instance.IsReserved(c)) {
					return true;
				}
			}

			return false;
		}
	}
}
