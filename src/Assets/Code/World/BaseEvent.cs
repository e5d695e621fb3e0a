namespace Assets.Code.World
{
	/// <summary>
	/// A world event run by the EventManager: DoTrigger starts it when its condition is met,
	/// Fire runs every frame while it is triggered, and DoFinish ends it when its condition clears.
	/// </summary>
	public abstract class BaseEvent
	{
		public bool IsTriggered { get; protected set; }

		public abstract void DoTrigger();

		public abstract void Fire();

		public abstract void DoFinish();
	}
}
