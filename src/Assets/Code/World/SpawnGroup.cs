/*
 * Two spawn location choices: Centre is zero, Random is one.
 */
using Assets.Code.Persistence;
using BuildPlus;

namespace Code.World
{
	internal enum SpawnLocation
	{
		Centre,
		Random
	}
}
