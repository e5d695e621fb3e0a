namespace Assets.Code.Game
{
    /// <summary>
    /// Speed of the game clock.
    /// </summary>
    public enum GameSpeed
    {
        Paused,
        Normal,
        Fast
    }
}
