/*
 * Declares two terrain generation methods, Terrain and PrefabEditor.
 */
namespace Assets.Code.TerrainGeneration
{
	public enum TerrainGenerationMethod
	{
		Terrain,
		PrefabEditor
	}
}
