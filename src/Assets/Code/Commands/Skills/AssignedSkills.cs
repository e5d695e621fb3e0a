using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Forge;
using Assets.Code.Utility;
using UnityEngine;
using Assets.Code.Attributes;
using BeardedManStudios.Network;

namespace Assets.Code.Commands.Skills
{
    public class AssignedSkills : SimpleNetworkedMonoBehavior
    {
        [SerializeField]
        private List<ActionAllowed> allowedActions = new List<ActionAllowed>();
        public Skill[] Skills;

        /// <summary>
        /// Sent when a the skill's level changes.
        /// </summary>
        public event Action SkillRatingChanged;

        private Health health;
        private Dictionary<SkillName, Skill> skillCache = new Dictionary<SkillName, Skill>();

        /// <summary>
        /// Gets the rating of a skill. Hunger can reduce this number.
        /// </summary>
        /// <param name="skill"></param>
        /// <returns></returns>
        public int GetSkillRating(SkillName skill)
        {
            if (skillCache.ContainsKey(skill))
            {
                // Applies hunger to the stored rating, then clamps it to 1..10. For example,
                // rating 4 at hunger 0.5 gives 2, and rating 4 at hunger 0.1 gives (int)0.4 = 0,
                // which is raised to 1. A skill the kin lacks returns 0, so it stays distinct from
                // a hungry low rating.
                return Mathf.Clamp((int)(skillCache[skill].Rating * health.Hunger), 1,10);
            }
            return 0;
        }

        private void Awake()
        {
            health = GetComponent<Health>();

            if (Skills != null)
            {
                // ToDictionary throws if the serialized array holds the same SkillName twice.
                skillCache = Skills.ToDictionary(s => s.SkillName, s => s);
            }
        }

        private void Start()
        {
            // The defaults are filled only when the serialized list is empty, so a list set in the
            // inspector is kept.
            if (allowedActions.Count == 0)
            {
                allowedActions.Add(new ActionAllowed() { ActionType = Actions.ActionType.Chop, Allowed = true });
                allowedActions.Add(new ActionAllowed() { ActionType = Actions.ActionType.Collect, Allowed = true });
                allowedActions.Add(new ActionAllowed() { ActionType = Actions.ActionType.CraftItem, Allowed = true });
                allowedActions.Add(new ActionAllowed() { ActionType = Actions.ActionType.Harvest, Allowed = true });
                allowedActions.Add(new ActionAllowed() { ActionType = Actions.ActionType.Herd, Allowed = true });
                allowedActions.Add(new ActionAllowed() { ActionType = Actions.ActionType.KillAnimal, Allowed = true });
                allowedActions.Add(new ActionAllowed() { ActionType = Actions.ActionType.Milk, Allowed = true });
                allowedActions.Add(new ActionAllowed() { ActionType = Actions.ActionType.Mine, Allowed = true });
                allowedActions.Add(new ActionAllowed() { ActionType = Actions.ActionType.Plant, Allowed = true });
                allowedActions.Add(new ActionAllowed() { ActionType = Actions.ActionType.RemoveObject, Allowed = true });
                allowedActions.Add(new ActionAllowed() { ActionType = Actions.ActionType.Shear, Allowed = true });
                allowedActions.Add(new ActionAllowed() { ActionType = Actions.ActionType.Till, Allowed = true });
            }

            // Only missing skill names are added. Skills already present keep their ratings.
            if (Skills == null || Skills.Length != 5)
            {
                if (Skills == null)
                {
                    Skills = new Skill[0];
                }

                List<SkillName> names = Enum.GetValues(typeof(SkillName)).Cast<SkillName>().Where(s => s != SkillName.None).ToList();

                foreach (SkillName sk in names)
                {
                    if (Skills.All(s => s.SkillName != sk))
                    {
                        AddSkill(sk, 1 + HelperMethods.Random.Next(0, 5));
                    }
                }
            }
        }

        protected override void NetworkStart()
        {
            base.NetworkStart();
            if (!IsOwner)
            {
                // Non-owners start from whatever Skills they have locally and ask the server to
                // push the owner's copy via SendData.
                RPC(nameof(RequestData), BeardedManStudios.Network.NetworkReceivers.Server);
            }
            else
            {
                // Only skills present at this moment are hooked. Skills added or replaced later do
                // not forward their changes to other peers. Each lambda captures its own `s`, so
                // every handler reports its own skill.
                foreach (Skill s in Skills)
                {
                    s.SkillRatingChanged += () =>
                    {
                        SkillRatingChanged?.Invoke();
                        RPC(nameof(SendSkillChange), BeardedManStudios.Network.NetworkReceivers.Others, (int)s.SkillName, s.Rating);
                    };
                }
            }
        }

        /// <summary>
        /// Sends an indiviual skill change to all the listening networks so they can update thier skill records
        /// </summary>
        /// <param name="sn"></param>
        /// <param name="sr"></param>
        [BRPC]
        private void SendSkillChange(int sn, int sr)
        {
            // Writes into the same Skill object that skillCache holds, so GetSkillRating sees the
            // new value. First throws if this peer lacks that skill.
            Skills.First(s => (int)s.SkillName == sn).Rating = sr;
        }

        [BRPC]
        private void RequestData()
        {
            AuthoritativeRPC(nameof(SendData), OwningNetWorker, CurrentRPCSender, false, ForgeHelper.ConvertToByteArray(Skills));
        }

        [BRPC]
        private void SendData(byte[] data)
        {
            Skills = ForgeHelper.ConvertFromByteArray<Skill[]>(data);
            // The cache must be rebuilt because the array and its Skill objects were just
            // replaced.
            skillCache = Skills.ToDictionary(s => s.SkillName, s => s);
        }

        /// <summary>
        /// Removes all the skills.
        /// </summary>
        public void RemoveSkills()
        {
            // skillCache is not touched here. It keeps the old entries until the next rebuild,
            // which AddSkill and the Assign methods perform.
            Skills = new Skill[0];
        }

        public void AddSkill(SkillName skill, int rating)
        {
            if (skill == SkillName.None)
            {
                throw new InvalidOperationException("None Skill");
            }

            // A duplicate is ignored and the existing rating is kept.
            if(Skills.All(s=>s.SkillName != skill))
            {
                Skills = Skills.Concat(new[] { new Skill(skill, rating) }).ToArray();
              
            }

            // Rebuilt even when nothing was added, so a call right after RemoveSkills resyncs the
            // cache.
            skillCache = Skills.ToDictionary(s => s.SkillName, s => s);
        }

        #region Assigning skills

        public void AssignRandomSkills()
        {
            RemoveSkills();

            List<SkillName> names = Enum.GetValues(typeof(SkillName)).Cast<SkillName>().Where(s => s != SkillName.None).ToList();

            //Get a random number from 0 to 1.
            double chance = HelperMethods.Random.NextDouble();

            //Assign skills to kins based on chance.
            //This creates a 70% chance for 1, 25% for 2, and 5% for 3.
            int howMany = chance < .7 ? 1 : (chance < .95 ? 2 : 3);

            //This should give one to 3 random unique skills.
            SkillName[] randomSkills = names.OrderBy(s => Guid.NewGuid()).ToArray();

            // Indexes up to howMany - 1 into the shuffled list, so at least three non-None skill
            // names must exist.
            for (int i = 0; i < howMany; ++i)
            {
                if (randomSkills[i] == SkillName.None)
                {
                    throw new InvalidOperationException("None Skill");
                }
                AddSkill(randomSkills[i], HelperMethods.Random.Next(1, 4));
            }

            skillCache = Skills.ToDictionary(s => s.SkillName, s => s);
        }

        public void AssignRandomSkillsMinimum()
        {
            RemoveSkills();

            List<SkillName> names = Enum.GetValues(typeof(SkillName)).Cast<SkillName>().Where(s => s != SkillName.None).ToList();

            foreach (SkillName skill in names)
            {
                AddSkill(skill, 1 + HelperMethods.Random.Next(0, 4));
            }

            skillCache = Skills.ToDictionary(s => s.SkillName, s => s);
        }

        #endregion

        /// <summary>
        /// Determines if this kin has the minimum required skill level
        /// </summary>
        /// <param name="skill"></param>
        /// <param name="minimumRating"></param>
        /// <returns>True if the kin has the skill and it meets or exceeds the minimum skill level.</returns>
        public bool HasSkill(SkillName skill, int minimumRating)
        {
            // SkillName.None always passes. This compares the raw Rating, not the hunger-adjusted
            // value from GetSkillRating.
            return skill == SkillName.None || Skills.Any(s => s.SkillName == skill && s.Rating >= minimumRating);
        }

        /// <summary>
        /// Determines if this kin has the minimum required skill level
        /// </summary>
        /// <param name="skill"></param>
        /// <returns>True if the kin has the skill and it meets or exceeds the minimum skill level.</returns>
        public bool HasSkill(Skill skill)
        {
            // A null requirement counts as met.
            if (skill == null)
            {
                return true;
            }
            return skill.SkillName == SkillName.None || Skills.Any(s => s.SkillName == skill.SkillName && s.Rating >= skill.Rating);
        }
    }

    /// <summary>
    /// Combines action type to whether its allowed or not
    /// </summary>
    [Serializable]
    public class ActionAllowed
    {
        public Actions.ActionType ActionType;
        public bool Allowed;
    }
}
