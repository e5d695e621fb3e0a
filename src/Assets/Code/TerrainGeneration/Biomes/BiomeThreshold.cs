/*
 * Declares ThresholdComparer, whose two values are Greater and Lesser.
 */
using Assets.Code.Persistence;
using BuildPlus;

namespace Assets.Code.TerrainGeneration.Biomes
{
	public enum ThresholdComparer
	{
		Greater,
		Lesser,
	}
}
