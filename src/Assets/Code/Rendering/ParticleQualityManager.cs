/*
 * Records each child particle system's authored max particle count when the component wakes, then
 * rescales maxParticles by quality level: zero for Off, a quarter for Reduced, the recorded value
 * for Full. Awake applies the game's current setting once, and SetQuality can be called again
 * later.
 */
using UnityEngine;
using Assets.Code.Game;
using System.Collections.Generic;

namespace Assets.Code.Rendering
{
	public class ParticleQualityManager : MonoBehaviour {

		private ParticleSystem[] _particleSystems;
		private Dictionary<ParticleSystem, int> _originalMaxParticles;

		void Awake()
		{
			// Passing true includes inactive children, so their counts are recorded too.
			_particleSystems = this.GetComponentsInChildren<ParticleSystem>(true);
			if (_particleSystems != null && _particleSystems.Length > 0)
			{
				_originalMaxParticles = new Dictionary<ParticleSystem, int>();

				foreach (var p in _particleSystems)
					_originalMaxParticles.Add(p, p.main.maxParticles);

				SetQuality(GameManager.ParticleQuality);
			}
		}

		/// <summary>
		/// Solely responsible for adjusting the number of max particles.
		/// Simulation space can't be changed post runtime.
		/// </summary>
		public void SetQuality(ParticleQuality pq)
		{
			if (_particleSystems == null || _particleSystems.Length == 0)
				return;

			if (pq == ParticleQuality.Off)
			{
				foreach (var p in _particleSystems)
				{
					var main = p.main;
					main.maxParticles = 0;
				}
			}
			else if (pq == ParticleQuality.Reduced)
			{
				foreach (var p in _particleSystems)
				{
					var main = p.main;
					// Integer division, so an original count of 10 becomes 2, and any count under
					// 4 becomes 0.
					main.maxParticles = _originalMaxParticles[p] / 4;
				}
			}
			else if (pq == ParticleQuality.Full)
			{
				foreach (var p in _particleSystems)
				{
					var main = p.main;
					main.maxParticles = _originalMaxParticles[p];
				}
			}
		}
	}
}
