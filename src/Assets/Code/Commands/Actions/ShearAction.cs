/*
 * Shears a sheep in two Perform calls. The first freezes the sheep by disabling its steering and
 * setting it idle. It then starts only if the kin is within 2.5 units; otherwise it resets the
 * command. The second call harvests the sheep's wool and adds a fixed amount of Wool to the global
 * inventory. It then re-enables the sheep's steering and raises the kin's skills.
 */
using Assets.Code.Animals;
using Assets.Code.Attributes;
using Assets.Code.Pathfinding;
using Assets.Code.Utility;
using Assets.Code.Utility.Mover;
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    /// <summary>
    /// Kin is shearing a sheep
    /// </summary>
	internal class ShearAction : BaseAction
	{
		/// <summary>
		/// Wool added to the global inventory per shear, independent of what HarvestWool does to
		/// the sheep.
		/// </summary>
		private const int woolYieldQty = 5;
		public override void Init ()
		{
			actionPriority = ActionPriority.Normal;
			actionType = ActionType.Shear;
			blockReach = GameSettings.StandardBlockReach;
			toolRequirements = new [] { Engine.BlockManager.CreateBlock("Shears") };
			AddSkillRequirement(new Skills.Skill(Skills.SkillName.Farming, 1));
			
			faceTarget = true;
			moveToTarget = true;
			moveToTargetAfterStarted = true;
			
			base.Init ();
		}

		public override void UpdatePerformDelay (GameObject performer)
		{
			var assignedSkills = performer.GetComponent<Skills.AssignedSkills>();
			// The delay divides the standard delay by the Farming rating: a rating of 2 halves it.
			performDelay = Engine.GameManager.StandardPerformDelay / assignedSkills.GetSkillRating(Skills.SkillName.Farming);

		}

		public override bool Perform (Command commandComponent)
		{
			if (!Started) {
				((CharacterSteering)commandComponent.TargetObject.GetComponent<CharacterSteering> ()).enabled = false;
				commandComponent.TargetObject.GetComponent<ActionsTaken> ().AddAction ("Idle", false);

				// this shouldn't happen very often, since the path is just a few steps off ground normally
				if ((commandComponent.Performer.transform.position - commandComponent.TargetObject.transform.position).magnitude > 2.5f) {
					commandComponent.SignalReset ();
				} else
					Started = true;
			} else {
				commandComponent.TargetObject.GetComponent<Wool>().HarvestWool();

				// A new Wool block is created only to read its ID for the inventory entry.
				Engine.GlobalInventory.AddToInventory(Engine.BlockManager.CreateBlock("Wool").ID, woolYieldQty);

				// recapture sheep so it doesn't fall to the ground
				((CharacterSteering)commandComponent.TargetObject.GetComponent<CharacterSteering> ()).enabled = true;
				
				IncreaseSkills(commandComponent.Performer);
				Finished = true;
			}

			return false;
		}
	}
}
