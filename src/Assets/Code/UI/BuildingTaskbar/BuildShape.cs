using Assets.Code.UI.Taskbar;
using Assets.Code.Utility;
using Assets.Code.World;
using Assets.Code.Zones;

namespace Assets.Code.UI.BuildingTaskbar
{
	public enum BuildShape
	{
		// Defaults that apply to everything
		Block,
		Column,
		Strip,

		// Tools only
		Wall,
		Slab,
		WallLoop,

		// Structure Tools Only
		ObjectSingle,
		ObjectSingleInset,
		ObjectPerimeter,
		ObjectAutoColumn,

		// Zone Tools Only
		Mine,
		AnimalZone,
		FarmZone,
		QuarryZone,
		Destroy
	}
}
