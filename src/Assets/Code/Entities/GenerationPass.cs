/*
 * Two generation passes; TerrainOnly is zero, the default of an unset field.
 */
namespace Assets.Code.Entities {
	public enum GenerationPass {
		TerrainOnly,
		Meshes
	}
}
