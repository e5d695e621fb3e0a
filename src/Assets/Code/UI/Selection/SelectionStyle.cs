/*
 * Declares four selection styles: Block, Wall, Slab and Freeform.
 */
namespace Assets.Code.UI.Selection
{
	public enum SelectionStyle
	{
		Block,
		Wall,
		Slab,
		Freeform
	}
}
