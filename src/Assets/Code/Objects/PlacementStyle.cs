namespace Assets.Code.Objects
{
    /// <summary>
    /// How an object may be placed.
    /// </summary>
    public enum PlacementStyle
    {
        Single,
        SingleInset,
        Line,
        Column,
        LineOrColumn,
        AutoColumn,
        Range,
        PlaneXZ,
        Perimeter,
        NotPlaceable
    }
}
