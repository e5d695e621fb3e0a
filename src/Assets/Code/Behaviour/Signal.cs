namespace Assets.Code.Behaviour
{
    /// <summary>
    /// Search radii sent to a creature's RandomMovement.Signal.
    /// </summary>
    public static class Signal
    {
        // Flee well beyond the usual wander radius
        public const int Flee1 = 10;
    }
}
