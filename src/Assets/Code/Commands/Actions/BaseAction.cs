/*
 * Defines the shared state and life cycle of every action component. Awake resolves
 * RequiredToolNames into blocks and then calls the virtual Init, where each subclass sets its
 * type, priority and movement flags before calling base.Init to mark itself initialized.
 * Subclasses implement UpdatePerformDelay to compute performDelay for a given performer, and
 * Perform to advance the action one step. They move through Started and Finished, whose setters
 * raise ActionStartedEvent and ActionFinishedEvent. Resource, skill and tool requirements are held
 * here for callers to read.
 */
namespace Assets.Code.Commands.Actions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Skills;
    using UnityEngine;
    
    using BlockData;
    using Utility;
    using static Utility.Engine;

    public abstract class BaseAction : MonoBehaviour
    {
        [SerializeField]
        protected ActionType actionType;
        [SerializeField]
        private bool finished;
        [SerializeField]
        protected float performDelay;
        [SerializeField]
        protected float customPerformSeconds;
        /// <summary>
        /// Set by Prepare so that Preparation runs only once; Reset does not clear it.
        /// </summary>
        protected bool prepared;

        /// <summary>
        /// Tool block names resolved in Awake. Each name is looked up with
        /// BlockManager.GetDefinition and stored as a Block in toolRequirements.
        /// </summary>
        public string[] RequiredToolNames;
        [SerializeField]
        private Skill skillRequirement;
        [SerializeField]
        private bool started;
        [SerializeField]
        protected ActionPriority actionPriority = ActionPriority.Normal;
        [SerializeField]
        protected float blockReach = 3f;
        [SerializeField]
        private List<ResourceRequirement> resourceRequirements = new List<ResourceRequirement>();
        [SerializeField]
        protected int maxAssignableWorkers = 1;
        [SerializeField]
        protected bool moveToTarget;
        [SerializeField]
        protected bool anticipateTarget;
        [SerializeField]
        protected bool faceTarget;
        [SerializeField]
        protected bool moveToTargetAfterStarted;
        /// <summary>
        /// Tools the performer needs, held as blocks. It is hidden in the inspector because Awake
        /// or Init fills it.
        /// </summary>
        [SerializeField, HideInInspector]
        protected Block[] toolRequirements;

        /// <summary>
        /// True once base.Init has run; exposed as Initialized.
        /// </summary>
        protected bool init;

        #region Public

        public ActionType ActionType
        {
            get
            {
                return this.actionType;
            }
        }

        public string FriendlyName
        {
            get
            {
                return ActionHelper.GetFriendlyName(this.actionType);
            }
        }

        public abstract void UpdatePerformDelay(GameObject perfomer);

        public float PerformDelay
        {
            get
            {
                return this.performDelay;
            }
        }

        public Skill SkillRequirement
        {
            get
            {
                return this.skillRequirement;
            }
        }

        public int MaxAssignableWorkers
        {
            get
            {
                return this.maxAssignableWorkers;
            }
        }

        public abstract bool Perform(Command commandComponent);

        /// <summary>
        /// Builds a new array on each read, with one ResourceRequirement of quantity 1 per tool
        /// block, named from the block's definition.
        /// </summary>
        public ResourceRequirement[] ToolRequirements
        {
            get
            {
                List<ResourceRequirement> toolNames = new List<ResourceRequirement>();
                foreach (Block block in this.toolRequirements)
                {
                    toolNames.Add(new ResourceRequirement(Engine.BlockManager[block.ID].Name, false, 1));
                }

                return toolNames.ToArray();
            }
        }

        public bool IsToolRequired
        {
            get
            {
                return this.toolRequirements != null && this.toolRequirements.Length > 0;
            }
        }

        public bool Started
        {
            get
            {
                return this.started;
            }

            // Raises ActionStartedEvent only on a change from false to true, so setting Started
            // again in later Perform calls has no effect.
            protected set
            {
                if (this.started != value)
                {
                    this.started = value;
                    if (this.started)
                    {
                        this.OnActionStarted();
                    }
                }
            }
        }

        public bool Finished
        {
            get
            {
                return this.finished;
            }

            // Unlike Started, this raises ActionFinishedEvent every time it is set to true, even
            // if it was already true.
            protected set
            {
                this.finished = value;
                if (value)
                {
                    this.OnActionFinished();
                }
            }
        }

        // Events
        public event Action<BaseAction> ActionFinishedEvent;

        public event Action<BaseAction> ActionStartedEvent;

        public ResourceRequirement[] Resources
        {
            get
            {
                // Returns a copy, so adding or removing entries in the returned array does not
                // change the requirements; use AddRequiredResource and RemoveResource for that.
                return this.resourceRequirements.ToArray();
            }
        }

        public bool RequiresResources
        {
            get
            {
                return this.resourceRequirements.Count > 0;
            }
        }

        public float BlockReach
        {
            get
            {
                return this.blockReach;
            }
        }

        public bool MoveToTarget
        {
            get
            {
                return this.moveToTarget;
            }
        }

        public bool AnticipateTarget
        {
            get
            {
                return this.anticipateTarget;
            }
        }

        public bool FaceTarget
        {
            get
            {
                return this.faceTarget;
            }
        }

        #endregion

        // Methods
        public void Prepare()
        {
            if (!this.prepared)
            {
                this.Preparation();
                this.prepared = true;
            }
        }

        protected virtual void Preparation()
        {

        }

        #region Public

        public virtual string ActionAnimationName()
        {
            return ActionHelper.GetActionAnimationName(this.actionType);
        }

        /// <summary>
        /// Runs before Init, so subclasses that assign toolRequirements in Init, such as ChopAction
        /// and CraftItemAction, replace whatever RequiredToolNames produced. When no names are
        /// given an empty array is kept rather than null, so IsToolRequired and ToolRequirements
        /// work either way.
        /// </summary>
        private void Awake()
        {
            if (this.RequiredToolNames != null)
            {
                List<Block> toolRequirements = new List<Block>();

                foreach (string requiredToolName in this.RequiredToolNames)
                {
                    BlockDefinition definition = Engine.BlockManager.GetDefinition(requiredToolName, false);
                    toolRequirements.Add(new Block(definition.BlockID));
                }

                this.toolRequirements = toolRequirements.ToArray();
            }
            else
            {
                this.toolRequirements = new Block[0];
            }

            this.Init();
        }

        public bool Initialized
        {
            get
            {
                return this.init;
            }
        }

        public ActionPriority Priority
        {
            get
            {
                return this.actionPriority;
            }
        }

        public bool MoveToTargetAfterStarted
        {
            get
            {
                return this.moveToTargetAfterStarted;
            }
        }

        /// <summary>
        /// Subclass overrides set their fields first and call this last, so Initialized turns true
        /// only after the subclass setup is done.
        /// </summary>
        public virtual void Init()
        {
            this.init = true;
        }

        public void AddSkillRequirement(Skill skill)
        {
            this.skillRequirement = skill;
        }

        public void AddRequiredResource(ResourceRequirement rr)
        {
            this.resourceRequirements.Add(rr);
        }

        /// <summary>
        /// Writes the field directly, bypassing the Finished setter, so cancelling does not raise
        /// ActionFinishedEvent.
        /// </summary>
        public virtual void CancelAction()
        {
            this.finished = true;
        }

        #endregion

        #region Private
        
        private void OnActionFinished()
        {
            if (this.ActionFinishedEvent != null)
            {
                this.ActionFinishedEvent(this);
            }
        }

        private void OnActionStarted()
        {
            if (this.ActionStartedEvent != null)
            {
                this.ActionStartedEvent(this);
            }
        }
        #endregion

        internal void RemoveResource(ResourceRequirement rr)
        {
            this.resourceRequirements.Remove(rr);
        }

        /// <summary>
        /// The started field is cleared directly, so no event fires, and setting Finished to false
        /// raises nothing either. The action can then run its Started path again.
        /// </summary>
        public void Reset()
        {
            this.started = false;
            this.Finished = false;
        }

        /// <summary>
        /// Grants experience to the performer's own skill with the same SkillName as this action's
        /// requirement. A performer without AssignedSkills, or without that skill, gains nothing.
        /// </summary>
        protected void IncreaseSkills(GameObject performer)
        {
            AssignedSkills skills = performer.GetComponent<AssignedSkills>();

            if (skills == null)
            {
                return;
            }

            Skill requireSkill = skills.Skills.FirstOrDefault(s => s.SkillName == this.skillRequirement.SkillName);

            if (requireSkill != null)
            {
                requireSkill.IncreaseExperience();
            }
        }

        /// <summary>
        /// CookAction and CraftItemAction copy this stored value into performDelay in their
        /// UpdatePerformDelay.
        /// </summary>
        public void OverridePerformDelay(float totalMilliSeconds)
        {
            this.customPerformSeconds = totalMilliSeconds;
        }
    }
}
