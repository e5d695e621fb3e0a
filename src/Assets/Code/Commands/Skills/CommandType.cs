namespace Assets.Code.Commands.Skills
{
    /// <summary>
    /// Kind of command shown in info dialogs (named by an alias only).
    /// </summary>
    public enum CommandType
    {
        None
    }
}
