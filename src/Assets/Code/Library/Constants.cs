/*
 * String constants shared between code and data, grouped by use into tags, terrain categories,
 * terrain material categories and block categories.
 */
namespace Assets.Code.Library
{
    /// <summary>
    /// Names shared between code and data: tags and block categories.
    /// </summary>
    public static class Constants
    {
        public static class Tags
        {
            public const string Kin = "Kin";
            public const string Zone = "Zone";
            public const string Selection2D = "Selection2D";
        }

        public static class TerrainCategories
        {
            public const string Default = "Default";
            /// <summary>
            /// Same string as BiomeTerrain's default PlantableBlockCategories entry, which is
            /// written there as a literal rather than through this constant.
            /// </summary>
            public const string Grass = "Grass";
            public const string Dirt = "Dirt";
            public const string DirtyGrass = "DirtyGrass";
        }

        public static class TerrainMaterialCategories
        {
            public const string Brick = "Brick";
        }

        /// <summary>
        /// Block categories, kept apart from the terrain category groups above.
        /// </summary>
        public static class BlockCategories
        {
            public const string RoofTile = "RoofTile";
            public const string ConcreteTile = "ConcreteTile";
        }
    }
}
