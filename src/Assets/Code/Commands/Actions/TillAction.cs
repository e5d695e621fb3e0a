/*
 * Tills the terrain block at the target in two Perform calls. The first only sets Started. The
 * second replaces the block with Tilled Dirt, or with Dirt1 when ConvertToDirt(true) was called.
 * It then signals the terrain change, raises the kin's skills and returns true.
 */
using Assets.Code.Entities;
using Assets.Code.Library;
using Assets.Code.UI.Speech;
using Assets.Code.Utility;
using Assets.Code.Utility.Mover;
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    /// <summary>
    /// Kin is tilling some dirt
    /// </summary>
	public class TillAction : BaseAction
	{		
		/// <summary>
		/// Serialized choice between tilling (false) and reverting to plain dirt (true).
		/// </summary>
		[SerializeField]
		private bool toDirt;
		public override void Init ()
		{
			actionPriority = ActionPriority.Normal;
			actionType = ActionType.Till;
			blockReach = 1.75f;
			toolRequirements = new [] { Engine.BlockManager.CreateBlock("Hoe") };
			
			AddSkillRequirement(new Skills.Skill(Skills.SkillName.Farming, 1));
			
			faceTarget = true;
			moveToTarget = true;
			moveToTargetAfterStarted = true;
			
			base.Init ();
		}
		
		public override bool Perform (Command commandComponent)
		{
			bool doneWork = false;
			if (!Started) {
				Started = true;
			} else {
				SpeechManager sm = commandComponent.Performer.GetComponent<SpeechManager>();
				// About a 10% chance per till that the kin speaks.
				if (sm != null && HelperMethods.Random.NextDouble() < 0.1)
				{
					sm.Say ("Tilling");
				}

				var pos = commandComponent.TargetObject.transform.position.ToCoordinate();
				if (toDirt)
				{
					Engine.TerrainEntity[pos] = Engine.BlockManager.CreateBlock("Dirt1");
				}
				else
				{
					Engine.TerrainEntity[pos] = Engine.BlockManager.CreateBlock("Tilled Dirt");
				}
				// Marks the single changed cell as modified by passing pos as both bounds.
				Engine.TerrainEntity.FinishedModifying(pos, pos, UpdateInfo.Delta);
				IncreaseSkills(commandComponent.Performer);
				doneWork = true;
				Finished = true;
			}
			
			return doneWork;
		}

		public override void UpdatePerformDelay (GameObject performer)
		{
			var assignedSkills = performer.GetComponent<Skills.AssignedSkills>();
			// Four times the standard delay divided by the Farming rating: a rating of 4 gives
			// exactly the standard delay.
			performDelay = Engine.GameManager.StandardPerformDelay * 4f / assignedSkills.GetSkillRating(Skills.SkillName.Farming);
		}

		public void ConvertToDirt (bool toDirt)
		{
			this.toDirt = toDirt;
		}
	}
}
