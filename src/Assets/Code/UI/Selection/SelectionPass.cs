/*
 * Declares two selection passes, First and Second.
 */
namespace Assets.Code.UI.Selection
{
	public enum SelectionPass
	{
		First,
		Second,
	}
}
