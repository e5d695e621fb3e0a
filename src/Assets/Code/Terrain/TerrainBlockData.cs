using System;

namespace Assets.Code.Terrain
{
    /// <summary>
    /// The block store of a TerrainEntity.
    /// </summary>
    [Serializable]
    public class TerrainBlockData
    {
        private TerrainChunkCache data = new TerrainChunkCache();

        public TerrainChunkCache Data
        {
            get { return data; }
        }
    }
}
