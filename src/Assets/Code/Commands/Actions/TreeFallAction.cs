/*
 * Holds a fallen tree in an action that changes nothing. The first Perform sets Started, and the
 * next sets Finished. A 5000 perform delay separates the two calls.
 */
using Assets.Code.Pathfinding;
using Assets.Code.Utility;
using Assets.Code.Utility.Mover;
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    /// <summary>
    /// Tree has fallen. Do nothing, just seethe.
    /// </summary>
	public class TreeFallAction : BaseAction
	{
		public override void Init ()
		{
			actionPriority = ActionPriority.Normal;
			actionType = ActionType.TreeFall;
			
			base.Init ();
		}

		public override bool Perform (Command commandComponent)
		{
			if (!Started) {
				Started = true;
			} else {
				Finished = true;
			}
			
			return false;
		}

		public override void UpdatePerformDelay (GameObject perfomer)
		{
			performDelay = 5000;
		}
	}
}
