namespace Assets.Code.Attributes
{
    /// <summary>
    /// State of a creature's health.
    /// </summary>
    public enum HealthState
    {
        Good,
        Dying,
        Dead
    }
}
