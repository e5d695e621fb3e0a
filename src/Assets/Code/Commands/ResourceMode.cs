namespace Assets.Code.Commands
{
    /// <summary>
    /// How a resource requirement is matched.
    /// </summary>
    public enum ResourceMode
    {
        Name,
        Category
    }
}
