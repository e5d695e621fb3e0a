using System;
using Assets.Code.Utility;

namespace Assets.Code.Game
{
    /// <summary>
    /// The shades of a terrain type (blocks named Name1 .. NameShades, see TerrainEntity.RegisterBlockDefinitions),
    /// picked by the rainfall of the climate: the wetter, the further along the gradient.
    /// </summary>
    [Serializable]
    public class BlockGradientDefinition
    {
        public string Name;
        public int Shades;

        [NonSerialized]
        private Block[] blocks;

        public BlockGradientDefinition(string name, int shades)
        {
            Name = name;
            Shades = shades;
        }

        public Block ComputeBlock(Climate climate)
        {
            if (blocks == null)
            {
                var created = new Block[Shades];
                for (int i = 0; i < Shades; i++)
                {
                    created[i] = Engine.BlockManager.CreateBlock(Name + (i + 1));
                }
                blocks = created;
            }

            float value = climate.Rainfall < 0f ? 0f : (climate.Rainfall > 1f ? 1f : climate.Rainfall);
            return blocks[(int)(value * (Shades - 1) + 0.5f)];
        }
    }
}
