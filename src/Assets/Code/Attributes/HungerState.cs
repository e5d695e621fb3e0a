namespace Assets.Code.Attributes
{
    /// <summary>
    /// How hungry a kin is.
    /// </summary>
    public enum HungerState
    {
        Normal,
        Hungry,
        Starving,
        DeathSoon,
        Dead
    }
}
