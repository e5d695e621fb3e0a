/*
 * Declares internal PanelType with three values: Category, Inventory and Item.
 */
namespace Assets.Code.UI.Taskbar
{
	enum PanelType
	{
		Category,
		Inventory,
		Item,
	}
};
