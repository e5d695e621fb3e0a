/*
 * Chunk states; Invalid is value zero, so an unset field reads Invalid.
 */
namespace Assets.Code.Entities {
	public enum ChunkState {
		Invalid,
		Created,
		HasTerrain
	}
}
