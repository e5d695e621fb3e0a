namespace Assets.Code.Attributes
{
    /// <summary>
    /// Gender of a kin.
    /// </summary>
    public enum Gender
    {
        Male,
        Female,
        None
    }
}
