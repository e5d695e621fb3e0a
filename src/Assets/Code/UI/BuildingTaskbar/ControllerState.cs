/*
 * Enumerates seven controller states, with Initialize as the zero value.
 */
namespace Assets.Code.UI.BuildingTaskbar
{
	public enum ControllerState
	{
		Initialize,
		Placing,
		Dragging,
		Finalizing,
		Completed,
		Editing,
		Resizing
	}
}
