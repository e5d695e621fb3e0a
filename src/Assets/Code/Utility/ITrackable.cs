/*
 * ITrackable exposes a read-write Block indexer keyed by a Coordinate.
 */
namespace Assets.Code.Utility
{
	public interface ITrackable
	{
		Block this[Coordinate pos] { get; set; }
	}
}
