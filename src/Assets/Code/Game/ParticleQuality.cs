namespace Assets.Code.Game
{
    /// <summary>
    /// How many particles the particle systems may emit.
    /// </summary>
    public enum ParticleQuality
    {
        Off,
        Reduced,
        Full
    }
}
