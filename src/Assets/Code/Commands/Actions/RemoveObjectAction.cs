/*
 * Takes a placed object off the terrain and returns one item of its placeable form to the global
 * inventory. Init also gives the object a WorkPlace with standard locations if it lacks one.
 * Perform spends its first call setting Started. The next call runs DoRemove on the object this
 * action is attached to and returns true. DoRemove is public and static, and it needs only the
 * target object.
 */
using Assets.Code.Attributes;
using Assets.Code.Forge;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.SteamIntegration;
using Assets.Code.Utility;
using Assets.Code.Utility.Mover;
using System.Linq;
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    /// <summary>
    /// For removing an object off terrain, and adding it back to inventory
    /// </summary>
	public class RemoveObjectAction : BaseAction
	{
		public override void Init ()
		{
			actionPriority = ActionPriority.Normal;
			blockReach = GameSettings.StandardBlockReach;
			toolRequirements = new [] {Engine.BlockManager.CreateBlock("Hammer")};
			actionType = ActionType.RemoveObject;
			faceTarget = true;
			moveToTarget = true;
			
			// Adds a WorkPlace only when none exists, so the component is never duplicated.
			if(GetComponent<WorkPlace>() == null)
			{
				var work = gameObject.AddComponent<WorkPlace>();
				work.AddStandardLocations();
			}
			
			base.Init ();
		}
		
		public override bool Perform (Command commandComponent)
		{
			bool doneWork = false;
			if(!Started)
			{
				Started = true;
			}
			else
			{
				// Removes the object carrying this action, not commandComponent.TargetObject.
				DoRemove(gameObject);
				doneWork = true;
				Finished = true;
			}
			
			return doneWork;
		}

        public static void DoRemove(GameObject target)
        {
            var od = target.GetComponent<ObjectDetails>();
            string name;
            // A non-placeable variant gives back the first placeable prefab in its group. LINQ
            // First throws if the group has none.
            if (!od.IsPlaceable)
            {
                var prefabs = Engine.ObjectManager.GetGroupPrefabs(od.ObjectGroup);
                name = prefabs.First(g => g.GetComponent<ObjectDetails>().IsPlaceable).GetComponent<ObjectDetails>().ObjectName;
            }
            else
            {
                name = od.ObjectName;
            }

            Engine.GlobalInventory.AddToInventory(Engine.BlockManager.GetDefinition(name, false).BlockID, 1);
            ForgeHelper.NetworkDestroy(target);
        }

		public override void UpdatePerformDelay (GameObject performer)
		{
			// Waits 1 second before the action starts and twice the standard delay after it has
			// started.
			performDelay = Started ? Engine.GameManager.StandardPerformDelay * 2 : 1f;
		}
	}
}
