/*
 * Declares five input modes, with Normal as the default zero value.
 */
namespace Assets.Code.Utility
{
	public enum InputMode
	{
		Normal,
		Add,
		Scale,
		Erase,
		Destroy
	}
}
