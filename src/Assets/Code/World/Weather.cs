/*
 * Cycles the sky weather on a timer and maps each weather type onto the sky manager's rain, snow,
 * cloud and atmosphere settings and the rain sound. Update accumulates time until it passes the
 * minimum wait plus a random fuzz, then rerolls the fuzz and picks a new type, which SetWeather
 * applies. SetWeather is also rerun after editor validation, on Start and after deserialization so
 * the visible sky matches the stored type. Start must run before any transition: it sizes the
 * particle areas to the world, fills the type list TransitionWeather draws from, and sets a
 * near-instant fade for the first application.
 */
namespace Assets.Code.World
{
	using System;

	using Assets.Code.Entities;
	using Assets.Code.Library;
	using Assets.Code.Utility;

	using Newtonsoft.Json;

	using Persistence;

	using UnityEngine;

	public class Weather : MonoBehaviour
	{
		#region Config
		[Header("Config")]
		[JsonIgnore]
		[SerializeField]
		private float minimumTimeToWeatherChange = 480f;
		[JsonIgnore]
		[SerializeField]
		private float timeFuzziness = 240f;
		[JsonIgnore]
		[SerializeField]
		private float weatherTransitionTime = 10f;
		#endregion

		[JsonIgnore]
		[SerializeField]
		private ParticleSystem rainSystem;
		[JsonIgnore]
		[SerializeField]
		private ParticleSystem snowSystem;
		[JsonIgnore]
		[SerializeField]
		private TOD_WeatherManager weatherManager;
		[JsonIgnore]
		[SerializeField]
		private TOD_Sky tod_Sky;
		[JsonIgnore]
		[SerializeField]
		private AudioSource rainingSound;
		/// <summary>
		/// Current weather, kept serialized so a loaded game restores it through OnDeserialize.
		/// </summary>
		[SerializeField]
		private WeatherType weatherType;

		/// <summary>
		/// Random extra wait added to the minimum; with defaults the interval lands between 480 and
		/// 720 seconds.
		/// </summary>
		[SerializeField]
		private float fuzz;
		[SerializeField]
		private float elapsed;

		/// <summary>
		/// Filled in Start from every value of the enum, so adding an enum value adds it to the
		/// random pick.
		/// </summary>
		private WeatherType[] weatherTypes;

		public WeatherType WeatherType => this.weatherType;

		public void OnValidate()
		{
			SetWeather();
		}

		private void Start()
		{
			this.ConfigureRainSystem();
			this.ConfigureSnowSystem();
			this.ComputeFuzz();

			this.weatherTypes = (WeatherType[])Enum.GetValues(typeof(WeatherType));

			// Near-zero fade makes the initial weather appear at once; TransitionWeather later
			// raises it to the configured transition time.
			this.weatherManager.FadeTime = 0.1f;
			this.SetWeather();
		}

		[OnLateDeserialized]
		public void OnDeserialize(System.Runtime.Serialization.StreamingContext context)
		{
			this.SetWeather();
		}

		private void ComputeFuzz()
		{
			//min:0, max: +240
			this.fuzz = (float)(HelperMethods.Random.NextDouble() * timeFuzziness);
		}

		private void Update()
		{
			this.elapsed += Time.deltaTime;
			if (this.elapsed >= this.minimumTimeToWeatherChange + this.fuzz)
			{
				this.elapsed = 0.0f;
				this.ComputeFuzz();
				this.TransitionWeather();
			}
		}

		private void TransitionWeather()
		{
			// %25 chance of picking a random weather type
			if ((HelperMethods.Random.NextDouble()) < 0.25)
			{
				// The random pick can land on Sunny too, so Sunny wins at least 75% of
				// transitions.
				var newType = HelperMethods.Random.Next(this.weatherTypes.Length);
				this.weatherType = this.weatherTypes[newType];
			}
			else
			{
				this.weatherType = WeatherType.Sunny;
			}

			this.weatherManager.FadeTime = this.weatherTransitionTime;
			this.SetWeather();
		}

		private void SetWeather()
		{
			switch (this.weatherType)
			{
				case WeatherType.Sunny:
					// Only Sunny rolls its clouds: 70% none, 10% each light, partly and scattered.
					double rnd = HelperMethods.Random.NextDouble();
					this.rainingSound.Stop();

					this.weatherManager.Rain = TOD_WeatherManager.RainType.None;
					this.weatherManager.Snow = TOD_WeatherManager.RainType.None;
					this.weatherManager.Clouds = rnd < 0.7 ? TOD_WeatherManager.CloudType.None :
						rnd < 0.8 ? TOD_WeatherManager.CloudType.Light :
						rnd < 0.9 ? TOD_WeatherManager.CloudType.Partly : TOD_WeatherManager.CloudType.Scattered;
					this.weatherManager.Atmosphere = TOD_WeatherManager.AtmosphereType.Clear;
					break;
				case WeatherType.Overcast:
					this.rainingSound.Stop();

					this.weatherManager.Clouds = TOD_WeatherManager.CloudType.Overcast;
					this.weatherManager.Rain = TOD_WeatherManager.RainType.None;
					this.weatherManager.Snow = TOD_WeatherManager.RainType.None;
					this.weatherManager.Atmosphere = TOD_WeatherManager.AtmosphereType.Clear;
					break;
				case WeatherType.LightRain:
					this.rainingSound.Play();

					this.weatherManager.Clouds = TOD_WeatherManager.CloudType.Overcast;
					this.weatherManager.Rain = TOD_WeatherManager.RainType.Light;
					this.weatherManager.Snow = TOD_WeatherManager.RainType.None;
					this.weatherManager.Atmosphere = TOD_WeatherManager.AtmosphereType.Clear;
					break;
				case WeatherType.HeavyRain:
					this.rainingSound.Play();

					this.weatherManager.Clouds = TOD_WeatherManager.CloudType.Overcast;
					this.weatherManager.Rain = TOD_WeatherManager.RainType.Heavy;
					this.weatherManager.Snow = TOD_WeatherManager.RainType.None;
					this.weatherManager.Atmosphere = TOD_WeatherManager.AtmosphereType.Clear;
					break;
				case WeatherType.Foggy:
					this.rainingSound.Stop();

					this.weatherManager.Clouds = TOD_WeatherManager.CloudType.Overcast;
					this.weatherManager.Rain = TOD_WeatherManager.RainType.None;
					this.weatherManager.Snow = TOD_WeatherManager.RainType.None;
					this.weatherManager.Atmosphere = TOD_WeatherManager.AtmosphereType.Fog;
					break;
				case WeatherType.Snowing:
					this.rainingSound.Stop();

					this.weatherManager.Clouds = TOD_WeatherManager.CloudType.Overcast;
					this.weatherManager.Rain = TOD_WeatherManager.RainType.None;
					this.weatherManager.Snow = TOD_WeatherManager.RainType.Heavy;
					// Snow pairs heavy snow with a storm atmosphere and no rain sound.
					this.weatherManager.Atmosphere = TOD_WeatherManager.AtmosphereType.Storm;
					break;
			}
		}

		public void DebugSetWeather(WeatherType w)
		{
			this.weatherType = w;
			this.SetWeather();
		}

		private void ConfigureRainSystem()
		{
			ChunkManager chunks = Engine.TerrainEntity.gameObject.GetComponent<ChunkManager>();
			// The particle box spans the world diameter on both horizontal axes, one unit tall.
			var worldRadius = GameSettings.WorldSizeToBlockRadius(chunks.WorldSize);

			var shape = this.rainSystem.shape;
			shape.box = new Vector3(worldRadius * 2, 1, worldRadius * 2);

			var main = this.rainSystem.main;
			// Integer math scales the authored particle cap per 256 blocks of width: a cap of 2560
			// with a radius of 256 gives 2560 / 256 = 10, times 512 = 5120.
			main.maxParticles = this.rainSystem.main.maxParticles / 256 * (worldRadius * 2);
		}

		private void ConfigureSnowSystem()
		{
			ChunkManager chunks = Engine.TerrainEntity.gameObject.GetComponent<ChunkManager>();
			var worldRadius = GameSettings.WorldSizeToBlockRadius(chunks.WorldSize);

			var shape = this.snowSystem.shape;
			shape.box = new Vector3(worldRadius * 2, 1, worldRadius * 2);

			var main = this.snowSystem.main;
			// Same scaling as the rain system, applied to the snow particle cap.
			main.maxParticles = this.snowSystem.main.maxParticles / 256 * (worldRadius * 2);
		}
	}
}
