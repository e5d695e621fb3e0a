/*
 * Lists twelve tutorial objectives, from SelectKin through PlaceCables.
 */
namespace Assets.Code.Tutorial
{
	public enum TutorialObjective
	{
		SelectKin,
		MoveKin,
		LaunchProfile,
		ChopTree,
		MineDirt,
		TillSoil,
		PlantSeeds,
		CraftBed,
		PlaceBed,
		PlaceDoor,
		PlaceFence,
		PlaceCables,
	}
}
