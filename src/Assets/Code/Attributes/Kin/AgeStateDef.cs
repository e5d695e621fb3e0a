/*
 * Three age stages from Child upward; Elder shares Elderly's underlying value.
 */
using System.Xml.Serialization;
using Assets.Code.Persistence;
using BuildPlus;
using UnityEngine;

namespace Code.Attributes.Kin
{
	public enum AgeID
	{
		Child,
		Adult,
		Elderly,
		Elder = Elderly
	};
}
