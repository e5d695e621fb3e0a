using Assets.Code.Entities;

namespace Assets.Code.Commands.World
{
    /// <summary>
    /// Kinds of block that BlockTracker.GetPlayerChangedType's answer is compared with.
    /// </summary>
    public struct PlayerChangedType
    {
        // A block the player built (floor, wall or roof)
        public static readonly PlayerChangedType PlayerChanged = new PlayerChangedType(UpdateInfo.Floor | UpdateInfo.Wall | UpdateInfo.Roof);

        private readonly UpdateInfo kinds;

        private PlayerChangedType(UpdateInfo kinds)
        {
            this.kinds = kinds;
        }

        // A tracked block (of one kind) is of this type when the type holds its kind
        public static bool operator ==(UpdateInfo tracked, PlayerChangedType type)
        {
            return (tracked & type.kinds) != 0;
        }

        public static bool operator !=(UpdateInfo tracked, PlayerChangedType type)
        {
            return !(tracked == type);
        }
    }
}
