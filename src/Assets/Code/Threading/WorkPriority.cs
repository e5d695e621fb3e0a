/*
 * Declares three work priorities whose underlying values rise from Low to High.
 */
namespace Assets.Code.Threading
{
	public enum WorkPriority
	{
		Low,
		Normal,
		High
	}
}
