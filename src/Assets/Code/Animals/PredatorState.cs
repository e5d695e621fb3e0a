namespace Assets.Code.Animals
{
    /// <summary>
    /// Behaviour state of a predator.
    /// </summary>
    public enum PredatorState
    {
        Roaming,
        Seeking,
        Attack,
        Attacking,
        Leaving
    }
}
