/*
 * Declares GrowthRate, with two values: Normal and Reduced.
 */
using UnityEngine;
using System.Xml.Serialization;
using Assets.Code.Persistence;
using BuildPlus;

namespace Assets.Code.Plants
{
	public enum GrowthRate
	{
		Normal,
		Reduced
	}
}
