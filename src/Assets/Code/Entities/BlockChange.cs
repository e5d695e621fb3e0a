/*
 * Serializable record of one tracked block: its location, block ID and structural category.
 */
using System;

namespace Assets.Code.Entities {
	[Serializable]
	public class BlockChange {
		public Coordinate location;
		public ushort id;
		public UpdateInfo trackedType;
	}
}
