/*
 * AtBlock is an alias of UnderCursor, so both share value zero.
 */
namespace Assets.Code.UI.Selection
{
	public enum BlockMode
	{
		UnderCursor,
		AtCursor,
		AtBlock = UnderCursor
	}
}
