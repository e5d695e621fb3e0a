namespace Assets.Code.UI.Selection
{
	public enum SelectionMode
	{
		Place,
		Scale,
		Complete,
		Confirm,
	}
}
