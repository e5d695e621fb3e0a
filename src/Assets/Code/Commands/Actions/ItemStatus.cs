namespace Assets.Code.Commands.Actions
{
    /// <summary>
    /// State of an item in a crafting queue.
    /// </summary>
    public enum ItemStatus
    {
        Queued,
        Crafting,
        Crafted
    }
}
