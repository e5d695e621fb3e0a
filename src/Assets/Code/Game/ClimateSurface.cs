using System;

namespace Assets.Code.Game
{
    /// <summary>
    /// The ground cover (a block gradient by name) used where the climate falls within the temperature and rainfall ranges.
    /// </summary>
    [Serializable]
    public class ClimateSurface
    {
        public string Name;
        public FloatRange TemperatureRange;
        public FloatRange RainfallRange;
        public bool IsDefault;

        public ClimateSurface(string name, FloatRange temperatureRange, FloatRange rainfallRange, bool isDefault = false)
        {
            Name = name;
            TemperatureRange = temperatureRange;
            RainfallRange = rainfallRange;
            IsDefault = isDefault;
        }

        public bool IsInClimate(Climate climate)
        {
            return TemperatureRange.Contains(climate.Temperature) && RainfallRange.Contains(climate.Rainfall);
        }
    }
}
