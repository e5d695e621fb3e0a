using System;

namespace Assets.Code.BuildingEditor
{
    /// <summary>
    /// An object placed in a saved design: its block ID, position and rotation in degrees.
    /// </summary>
    [Serializable]
    public class PrefabObject
    {
        public ushort ID;
        public Coordinate Position;
        public int Rotation;
    }
}
