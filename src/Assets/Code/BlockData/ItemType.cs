namespace Assets.Code.BlockData
{
    /// <summary>
    /// What kind of thing a block definition is.
    /// </summary>
    public enum ItemType
    {
        None,
        NA,
        Block,
        Item,
        Food,
        Seed,
        Constructable,
        Construct,
        Placeable,
        Erase
    }
}
