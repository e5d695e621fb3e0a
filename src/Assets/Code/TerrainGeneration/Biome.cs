/*
 * Declares the Biome enum with four values: Meadow, Forest, Desert and Tundra.
 */
using System.Xml.Serialization;
using Assets.Code.Persistence;
using Assets.Code.TerrainGeneration.Biomes;
using BuildPlus;
using UnityEngine;

namespace Assets.Code.TerrainGeneration
{
	public enum Biome
	{
		Meadow,
		Forest,
		Desert,
		Tundra
	}
}
