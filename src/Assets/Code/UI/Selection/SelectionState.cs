/*
 * Declares internal SelectionState with three values: Normal, Selecting and Selected.
 */
namespace Assets.Code.UI.Selection
{
	enum SelectionState
	{
		Normal,
		Selecting,
		Selected,
	}
}
