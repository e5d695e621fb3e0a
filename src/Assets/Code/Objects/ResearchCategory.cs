namespace Assets.Code.Objects
{
    /// <summary>
    /// Research areas that unlock objects.
    /// </summary>
    public enum ResearchCategory
    {
        None,
        Water,
        Furniture,
        Energy
    }
}
