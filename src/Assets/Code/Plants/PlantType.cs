/*
 * Declares PlantType, the five categories a plant can belong to.
 */
namespace Assets.Code.Plants
{
	public enum PlantType
	{
		Flower,
		Tree,
		FruitTree,
		Vegetable,
		Shrub,
	}
}
