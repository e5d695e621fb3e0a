namespace Assets.Code.Attributes.Kin
{
    /// <summary>
    /// Ethnicity of a kin.
    /// </summary>
    public enum Ethnicity
    {
        White,
        Other,
        None
    }
}
