namespace Assets.Code.Net
{
    /// <summary>
    /// Well known block IDs.
    /// </summary>
    public static class BlockEnum
    {
        public const ushort Empty = 0;
    }
}
