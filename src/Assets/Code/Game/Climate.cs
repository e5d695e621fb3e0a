namespace Assets.Code.Game
{
    /// <summary>
    /// Rainfall and temperature at a place in the world, each from 0 to 1.
    /// </summary>
    public struct Climate
    {
        public readonly float Rainfall;
        public readonly float Temperature;

        public Climate(float rainfall, float temperature)
        {
            Rainfall = rainfall;
            Temperature = temperature;
        }
    }
}
