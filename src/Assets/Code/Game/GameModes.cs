namespace Assets.Code.Game
{
    /// <summary>
    /// Named groups of game modes.
    /// </summary>
    public static class GameModes
    {
        // A campaign is a game started new
        public const GameMode Campaign = GameMode.New;
    }
}
