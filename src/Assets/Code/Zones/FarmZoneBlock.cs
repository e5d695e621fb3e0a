/*
 * Declares FarmBlockState, thirteen farm block states with Init as the default zero value,
 * followed by the growing states and then the Destroy-prefixed states ending in Destroyed.
 */
using System;
using Assets.Code.Persistence;
using Assets.Code.Plants;
using Assets.Code.World;
using BuildPlus;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Assets.Code.Zones
{
	public enum FarmBlockState
	{
		Init,
		Invalid,
		Dirt,
		Tilling,
		Tilled,
		Planted,
		ReadyToHarvest,
		ReadyToChop,
		DestroyChop,
		DestroyHarvest,
		DestroyUnTill,
		DestroyFinal,
		Destroyed,
	}
}
