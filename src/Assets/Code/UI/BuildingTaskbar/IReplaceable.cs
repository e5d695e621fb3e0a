/*
 * Declares IReplaceable, whose one method takes a Coordinate and a GameObject.
 */
using Assets.Code.UI.Taskbar;
using Assets.Code.Utility;
using Assets.Code.World;
using UnityEngine;

namespace Assets.Code.UI.BuildingTaskbar
{
	interface IReplaceable
	{
		void Replace(Coordinate pos, GameObject go);
	}
}
