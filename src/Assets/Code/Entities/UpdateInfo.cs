using System;

namespace Assets.Code.Entities {
	/// <summary>
	/// What a terrain change was: the kind of structure a player built (tracked by BlockTracker) and how it came about.
	/// </summary>
	[Flags]
	public enum UpdateInfo {
		None = 0,
		Floor = 1,
		Wall = 2,
		Roof = 4,
		Delta = 8,
		Source = 16
	}
}
