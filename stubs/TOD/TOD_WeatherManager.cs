// Stand-in for TOD_WeatherManager (Time of Day asset; not available here). Keeps the weather set on it and draws nothing.
using UnityEngine;

public class TOD_WeatherManager : MonoBehaviour
{
    public enum RainType
    {
        None,
        Light,
        Heavy
    }

    public enum CloudType
    {
        None,
        Light,
        Partly,
        Scattered,
        Overcast
    }

    public enum AtmosphereType
    {
        Clear,
        Storm,
        Fog
    }

    public RainType Rain = RainType.None;
    public RainType Snow = RainType.None;
    public CloudType Clouds = CloudType.None;
    public AtmosphereType Atmosphere = AtmosphereType.Clear;
    public float FadeTime = 10f;
}
