/*
 * Declares WeatherType, six weather kinds from Sunny through Snowing.
 */
using Assets.Code.Persistence;
using BuildPlus;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Assets.Code.World
{
	public enum WeatherType
	{
		Sunny,
		Overcast,
		Foggy,
		LightRain,
		HeavyRain,
		Snowing,
	}
}
