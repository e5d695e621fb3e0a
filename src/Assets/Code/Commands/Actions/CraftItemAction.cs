/*
 * Crafts an object in two calls. The first Perform marks the start, and the second may have the
 * performer speak, raises the Crafting skill, finishes and updates achievements for the crafted
 * object. objectName drives both the speech text and the achievement checks, and customAction
 * changes the animation name. Callers set both through SetCraftItemName and SetCustomAction.
 */
namespace Assets.Code.Commands.Actions
{
    using System;
    using System.Linq;

    using Assets.Code.Commands.Skills;
    using Assets.Code.UI.Speech;
    using Assets.Code.Utility;

    using UnityEngine;

    using Library;
    using Objects;
    using static Utility.Engine;

    using HelperMethods = Utility.HelperMethods;

    public class CraftItemAction : BaseAction
    {
        [SerializeField]
        private string customAction;

        [SerializeField]
        private string objectName;

        #region Public

        public override void Init()
        {
            this.actionPriority = ActionPriority.Normal;
            this.actionType = ActionType.CraftItem;
            // A hammer is required unless RemoveToolRequirement clears it later. This replaces any
            // tools Awake read from RequiredToolNames.
            this.toolRequirements = new Block[1] { Engine.BlockManager.CreateBlock("Hammer") };
            this.AddSkillRequirement(new Skill(SkillName.Crafting, 1));
            this.moveToTarget = true;
            this.faceTarget = true;
            this.moveToTargetAfterStarted = true;

            base.Init();
        }

        public override string ActionAnimationName()
        {
            if (!string.IsNullOrEmpty(this.customAction))
            {
                return this.customAction;
            }

            // Without a custom action, the animation is always "Build".
            return "Build";
        }

        public void RemoveToolRequirement()
        {
            this.toolRequirements = new Block[0];
        }

        public void SetCustomAction(string actionName)
        {
            this.customAction = actionName;
        }

        public void SetCraftItemName(string objectName)
        {
            this.objectName = objectName;
        }

        public override bool Perform(Command commandComponent)
        {
            if (!this.Started)
            {
                this.Started = true;
            }
            else
            {
                SpeechManager mgr = commandComponent.Performer.GetComponent<SpeechManager>();
                if (mgr != null)
                {
                    // Random.Next(0, 5) yields 0 to 4, so the crafting line is spoken on about one
                    // completion in five.
                    if (HelperMethods.Random.Next(0, 5) == 1)
                    {
                        mgr.Say(
                            "Crafting",
                            new SpeechTag("ifn", Engine.ObjectManager.GetFriendlyName(this.objectName)));
                    }
                }

                this.IncreaseSkills(commandComponent.Performer);
                this.Finished = true;

                this.ManageSteam();
            }

            return this.Finished;
        }

        /// <summary>
        /// The apprentice craftsman achievement is unlocked on every completed craft. The bed check
        /// is case-sensitive while the turbine check lowercases first, and an object that matches
        /// both counts only as a bed.
        /// </summary>
        private void ManageSteam()
        {
            Assets.Code.SteamIntegration.SteamHelper.Instance.UnlockAchievement(Assets.Code.SteamIntegration.SteamStatsAndAchievements.Achievement.ACH_APPRENTICE_CRAFTSMAN);

            // Furnitures
            if (this.objectName.Contains("Bed"))
            {
                // Update total beds crafted
                if (UnityEngine.PlayerPrefs.HasKey("code_ps_c_b_t"))
                {
                    // Example: with StartingKin 3 and a stored 2, the new count of 3 reaches
                    // StartingKin and unlocks the cosy home achievement. The very first bed only
                    // stores 1 without any comparison.
                    int bedsCrafted = UnityEngine.PlayerPrefs.GetInt("code_ps_c_b_t");

                    if (bedsCrafted + 1 >= Game.GameManager.Instance.StartingKin)
                    {
                        Assets.Code.SteamIntegration.SteamHelper.Instance.UnlockAchievement(Assets.Code.SteamIntegration.SteamStatsAndAchievements.Achievement.ACH_COSY_HOME);
                    }

                    UnityEngine.PlayerPrefs.SetInt("code_ps_c_b_t", bedsCrafted + 1);
                }
                else
                {
                    UnityEngine.PlayerPrefs.SetInt("code_ps_c_b_t", 1);
                }
            }

            // Turbines
            else if (this.objectName.ToLower().Contains("turbine"))
            {
                Assets.Code.SteamIntegration.SteamHelper.Instance.UnlockAchievement(Assets.Code.SteamIntegration.SteamStatsAndAchievements.Achievement.ACH_POWER_UP);
            }
        }

        /// <summary>
        /// A positive customPerformSeconds wins; zero or below falls back to the skill-based delay.
        /// </summary>
        public override void UpdatePerformDelay(GameObject performer)
        {
            // Crafting frame override
            if (this.customPerformSeconds > 0)
            {
                this.performDelay = this.customPerformSeconds;
            }

            // Every other crafting frame
            else
            {
                AssignedSkills skills = performer.GetComponent<AssignedSkills>();

                // The Crafting rating scales the delay inversely: rating 4 gives
                // StandardPerformDelay, and lower ratings take longer.
                this.performDelay = GameManager.StandardPerformDelay * 4 / skills.GetSkillRating(SkillName.Crafting);
            }
        }

        #endregion
    }
}
