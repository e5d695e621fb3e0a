/*
 * Four body regions, valued zero to three in declaration order.
 */
using Assets.Code.Persistence;
using BuildPlus;

namespace Code.Attributes.Kin
{
	public enum BodyPart
	{
		Torso,
		Head,
		Arm,
		Leg
	}
}
