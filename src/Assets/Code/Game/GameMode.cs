namespace Assets.Code.Game
{
    /// <summary>
    /// How the current game was started.
    /// </summary>
    public enum GameMode
    {
        None,
        New,
        LoadGame,
        NetworkClient,
        PrefabEditor,
        NewGame = New
    }
}
