/*
 * Enumerates two deserialization passes: GameObject first, then Data.
 */
namespace Assets.Code.Persistence
{
	public enum DeserializationPass
	{
		GameObject,
		Data
	}
}
