namespace Assets.Code.Forge
{
    /// <summary>
    /// Importance of a chat/status message.
    /// </summary>
    public enum MessageImportance
    {
        Informational,
        Warning,
        Critical,
        Relationship
    }
}
