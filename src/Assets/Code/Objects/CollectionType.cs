namespace Assets.Code.Objects
{
    /// <summary>
    /// What an inventory object collects.
    /// </summary>
    public enum CollectionType
    {
        None,
        Egg,
        Honey
    }
}
