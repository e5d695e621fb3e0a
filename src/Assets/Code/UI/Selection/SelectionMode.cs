namespace Assets.Code.UI.Selection
{
	public enum SelectionMode
	{
		Place,
		Scale,
		Complete,
		Confirm = Scale, // the drag after the first click of a slab selection
	}
}
