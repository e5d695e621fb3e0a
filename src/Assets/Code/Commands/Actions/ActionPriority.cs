namespace Assets.Code.Commands.Actions
{
    /// <summary>
    /// Order in which queued command sets are worked: lower runs first.
    /// </summary>
    public enum ActionPriority
    {
        /// <summary>
        /// Members are ordered 0 to 3. Reordering them changes which sets run first.
        /// </summary>
        Immediate,
        VeryHigh,
        High,
        Normal
    }
}
