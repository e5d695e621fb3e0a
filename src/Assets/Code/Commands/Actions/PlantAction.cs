/*
 * Plants a crop on tilled soil and counts plantings across sessions. Perform runs in two steps. On
 * the first call it puts the tool away and sets Started only if the block under the target is
 * Tilled Dirt; otherwise Started stays false and the next call checks again. On a later call it
 * spawns plantPrefab at the target, sets the plant's harvest mode, raises the performer's skills
 * and finishes. ManageSteam then updates a PlayerPrefs counter that unlocks an achievement.
 */
using Assets.Code.Library;
using Assets.Code.Pathfinding;
using Assets.Code.Plants;
using Assets.Code.SteamIntegration;
using Assets.Code.UI.Speech;
using Assets.Code.Utility;
using Assets.Code.Utility.Mover;
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    /// <summary>
    /// Performed by a kin to till plant some plant onto tilled dirt at the kins current target.
    /// </summary>
	public class PlantAction : BaseAction
	{
		/// <summary>
		/// PlayerPrefs key for the running count of plantings, so the count persists between play
		/// sessions.
		/// </summary>
		private const string PLANT_CHECK = "code_ps_p_s_t";

		[SerializeField]
		private GameObject plantPrefab;
		[SerializeField]
		private bool manualHarvest = true; //this should be false if the plant can grow indefinately, like sugarcane.
		public override void Init ()
		{
			actionPriority = ActionPriority.Normal;
			actionType = ActionType.Plant;
			blockReach = 1.75f;
			
			AddSkillRequirement(new Skills.Skill(Skills.SkillName.Farming, 1));
			
			faceTarget = true;
			moveToTarget = true;
			moveToTargetAfterStarted = true;
			
			base.Init ();
		}

        /// <summary>
        /// Sets the prefab and harvest mode used by the planting step, so it must be called before
        /// Perform reaches that step.
        /// </summary>
        public void SetPlantDetail(GameObject prefab, bool manualHarvest = true)
		{
			this.manualHarvest = manualHarvest;
			plantPrefab = prefab;
		}
		
		public override bool Perform (Command commandComponent)
		{
			// The plant goes into the target's own cell, but the soil check reads the cell one
			// step below it.
			var pos = commandComponent.TargetObject.transform.position.ToCoordinate();
			if (!Started) {
				commandComponent.Performer.GetComponent<CommandQueue>().DisableTool();
				//First, make sure we're planting on tilled dirt, or else this turns into a very long series of actions.
				if (Engine.BlockManager[Engine.TerrainEntity[pos + Directions.Down].ID].Name == "Tilled Dirt") {
					Started = true;
				}
			}
			else {
				SpeechManager sm= commandComponent.Performer.GetComponent<SpeechManager>();
				// Gives roughly a 1% chance per planting that the kin speaks; a kin without a
				// SpeechManager just stays quiet.
				if (sm != null && HelperMethods.Random.NextDouble() < 0.01)
				{
					sm.Say ("Planting");
				}
                
				var plant = Object.Instantiate(plantPrefab);
				Engine.ObjectTracker.TrackObject(plant);
				plant.transform.position = pos.ToVector3 ();
				plant.GetComponent<Plant>().SetHarvestable(manualHarvest);
				IncreaseSkills(commandComponent.Performer);
				Finished = true;
                ManageSteam();
			}
			
			return false;
		}

        /// <summary>
        /// The first planting only stores 1. Each later one adds 1 and compares the new total to 8.
        /// For example, a stored 7 becomes 8 and triggers the unlock, and every planting after that
        /// calls the unlock again.
        /// </summary>
        private static void ManageSteam()
        {
            if (PlayerPrefs.HasKey(PLANT_CHECK))
            {
                var current = PlayerPrefs.GetInt(PLANT_CHECK);
                if ((current + 1) >= 8)
                {
                    SteamHelper.Instance.UnlockAchievement(SteamStatsAndAchievements.Achievement.ACH_APPRENTICE_FARMER);
                }
                PlayerPrefs.SetInt(PLANT_CHECK, current + 1);
            }
            else
            {
                PlayerPrefs.SetInt(PLANT_CHECK, 1);
            }
        }

		public override void UpdatePerformDelay (GameObject performer)
		{
			var assignedSkills = performer.GetComponent<Skills.AssignedSkills>();
			// Higher Farming ratings shorten the wait: a rating of 2 gives 6/2 = 3 times the
			// standard delay.
			performDelay = Engine.GameManager.StandardPerformDelay * 6f / assignedSkills.GetSkillRating(Skills.SkillName.Farming);
		}
	}
}
