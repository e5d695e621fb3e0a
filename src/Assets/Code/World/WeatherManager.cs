using Assets.Code.Jobs;
using Assets.Code.Persistence;
using Assets.Code.UI.Goals;
using Assets.Code.UI.Map;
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
