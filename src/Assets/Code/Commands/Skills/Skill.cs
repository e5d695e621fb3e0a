using System;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.Commands.Skills
{
    /// <summary>
    /// Defines how well kin performs an action.
    /// </summary>
    [Serializable]
    public class Skill
    {
        [SerializeField, JsonProperty]
        private SkillName skillName;

        [SerializeField, JsonProperty]
        private int rating;

        [SerializeField, JsonProperty]
        private float skillExperience;
        private const float skillExperiencePerUse = .001f;
        
        public Skill(SkillName skillName, int rating)
        {
            this.skillName = skillName;
            this.rating = rating;
        }


        [JsonIgnore]
        /// <summary>
        /// The Skil name this relates to.
        /// </summary>
        public SkillName SkillName => skillName;

        /// <summary>
        /// Sent when a the skill's level changes.
        /// </summary>
        public event Action SkillRatingChanged;

        [JsonIgnore]
        /// <summary>
        /// The raw rating and does not account for hunger.
        /// </summary>
        public int Rating { get => rating; set => rating = value; }

        public float RatingPct => ((float)rating / 10) + (skillExperience / 10);

        public void IncreaseExperience()
        {
            if(rating < 10)
            {
                skillExperience += skillExperiencePerUse;
                if(skillExperience >= 1)
                {
                    skillExperience = 0;
                    rating += 1;
                    SkillRatingChanged?.Invoke();
                }
            }
        }

    }
}
