using Assets.Code.Entities;

namespace Assets.Code.Commands.World
{
    /// <summary>
    /// Values of BlockTracker.GetPlayerChangedType.
    /// </summary>
    public static class PlayerChangedType
    {
        // A block the player built (floor, wall or roof)
        public const UpdateInfo PlayerChanged = UpdateInfo.Floor | UpdateInfo.Wall | UpdateInfo.Roof;
    }
}
