using System;
using Newtonsoft.Json;

namespace Assets.Code.Library
{
    /// <summary>
    /// A box of blocks kept in one array, indexed by a coordinate local to the box.
    /// The array is made on the first write of a block that is not plain air (a path fill marks air too), so boxes of air take no room.
    /// </summary>
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class FlatArray
    {
        [JsonProperty]
        private int sizeX;
        [JsonProperty]
        private int sizeY;
        [JsonProperty]
        private int sizeZ;
        [JsonProperty]
        private Block[] data;

        public FlatArray(int sizeX, int sizeY, int sizeZ)
        {
            this.sizeX = sizeX;
            this.sizeY = sizeY;
            this.sizeZ = sizeZ;
        }

        public int Length
        {
            get { return sizeX * sizeY * sizeZ; }
        }

        public Block this[Coordinate local]
        {
            get
            {
                if (data == null)
                    return default(Block);
                return data[Index(local)];
            }
            set
            {
                if (data == null)
                {
                    if (value.Empty && value.PathID == 0)
                        return;
                    data = new Block[Length];
                }
                data[Index(local)] = value;
            }
        }

        private int Index(Coordinate local)
        {
            if (local.X < 0 || local.Y < 0 || local.Z < 0 || local.X >= sizeX || local.Y >= sizeY || local.Z >= sizeZ)
                throw new IndexOutOfRangeException("Outside the array: " + local);
            return (local.Y * sizeZ + local.Z) * sizeX + local.X;
        }
    }
}
