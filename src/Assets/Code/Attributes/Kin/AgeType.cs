namespace Assets.Code.Attributes.Kin
{
    /// <summary>
    /// Life stage of a kin.
    /// </summary>
    public enum AgeType
    {
        Baby,
        Child,
        Adult,
        Elderly
    }
}
