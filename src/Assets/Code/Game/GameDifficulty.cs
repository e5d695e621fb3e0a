namespace Assets.Code.Game
{
    /// <summary>
    /// Difficulty chosen in the options (dropdown order).
    /// </summary>
    public enum GameDifficulty
    {
        Easy,
        Normal,
        Hard
    }
}
