/*
 * Per-character networked component that holds a Kin's identity (names, gender, ethnicity), age,
 * bed, family links, current thoughts and which kinds of work it may be given. Awake registers the
 * Kin in static live sets, and OnDestroy or Remove takes it out again. Each frame, Update does
 * three things: it rebuilds the thought list every 10 seconds, it makes partner attempts for
 * unpartnered adults on a random timer, and it advances age from elapsed seconds. When age moves
 * into a new age bracket it latches growRequired, which Grow later applies. The owner replicates
 * thoughts, age and removal by RPC. Non-owners disable their simulation components and pull names,
 * partner and thoughts from the server instead.
 */
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Commands.Skills;
using Assets.Code.Forge;
using Assets.Code.UI.Speech;
using BeardedManStudios.Network;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using Assets.Code.Game;
using Assets.Code.Pathfinding;
using Assets.Code.Library;
using Assets.Code.Behaviour;
using Assets.Code.Utility;
using Assets.Code.Attributes.Kin;
using Assets.Code.Persistence;
using Assets.Code.Disease;
using Assets.Code.UI;

namespace Assets.Code.Attributes
{
    public class KinInfo : SimpleNetworkedMonoBehavior
    {
        /// <summary>
        /// All Kin that are currently alive
        /// </summary>
        public static HashSet<GameObject> AllKin = new HashSet<GameObject>();
        /// <summary>
        /// Holds the KinInfo components of the same Kin as AllKin, so callers can skip
        /// GetComponent.
        /// </summary>
        public static HashSet<KinInfo> AllKinInfo = new HashSet<KinInfo>();
        /// <summary>
        /// All Kin that have died
        /// </summary>
        public static HashSet<GameObject> DeadKin = new HashSet<GameObject>();

        /// <summary>
        /// Work categories a Kin can be allowed or barred from; GetWorkSkill maps each to the skill
        /// it trains.
        /// </summary>
        public enum WorkType
        {
            FarmingCrops,
            FarmingHunting,
            FarmingShearing,
            FarmingMilking,
            FarmingShepherding,
            FarmingCollecting,
            LabouringMining,
            LabouringCrafting,
            LabouringLogging,
            Cooking,
            Research
        }

        /// <summary>
        /// One on/off switch per work type; the list holds at most one entry per type because
        /// SetWorkable reuses an existing one.
        /// </summary>
        [Serializable]
        public class WorkAllocation
        {
            public WorkType WorkType;
            public bool Enabled;
        }
        [SerializeField]
        public string ageID;
        [SerializeField]
        private GameObject bed;
        [SerializeField]
        private string firstName;
        [SerializeField]
        private Gender gender;
        [SerializeField]
        private Ethnicity ethnicity;
        [SerializeField]
        private string lastName;
        [SerializeField]
        public string nameID;
        [SerializeField]
        private bool nameSet;
        [SerializeField]
        private float age;
        [SerializeField]
        private bool growRequired;
        [SerializeField]
        private bool rebind;
        [SerializeField]
        private float timeElapsed;
        private bool oldAgeSpeech = false;
        private SpeechManager speech;

        /// <summary>
        /// The component references below are kept in Unity serialization but excluded from JSON
        /// via JsonIgnore.
        /// </summary>
        [JsonIgnore]
        [SerializeField]
        private Health _health;
        [JsonIgnore]
        [SerializeField]
        private CommandQueue _commandQueue;
        [JsonIgnore]
        [SerializeField]
        private Burden _toolBurden;
        [JsonIgnore]
        [SerializeField]
        private AssignedSkills _assignedSkills;
        [JsonIgnore]
        [SerializeField]
        private WaypointManager _waypointManager;
        [JsonIgnore]
        [SerializeField]
        private Pathfinder _pathFinder;
        [JsonIgnore]
        [SerializeField]
        private DiseaseController _disease;
        [JsonIgnore]
        [SerializeField]
        private NotifyIcon _notifyIcon;

        [SerializeField]
        private GameObject partner;
        [SerializeField]
        private GameObject parent1;
        [SerializeField]
        private GameObject parent2;
        [SerializeField]
        private List<GameObject> siblings = new List<GameObject>();
        [SerializeField]
        private List<GameObject> children = new List<GameObject>();

        /// <summary>
        /// Default idle timeout in seconds, exposed read/write through IdleTimeoutSeconds.
        /// </summary>
        [SerializeField]
        private int idleTimeoutSeconds = 5;
        /// <summary>
        /// Ten entries, all disabled since Enabled defaults to false; Research has no entry, so
        /// IsWorkable(Research) is false until SetWorkable adds one.
        /// </summary>
        [SerializeField]
        private List<WorkAllocation> workAllocation = new List<WorkAllocation>()
        {
            new WorkAllocation() { WorkType = WorkType.FarmingCrops },
            new WorkAllocation() { WorkType = WorkType.FarmingHunting },
            new WorkAllocation() { WorkType = WorkType.FarmingShearing },
            new WorkAllocation() { WorkType = WorkType.FarmingMilking },
            new WorkAllocation() { WorkType = WorkType.FarmingShepherding },
            new WorkAllocation() { WorkType = WorkType.FarmingCollecting },
            new WorkAllocation() { WorkType = WorkType.LabouringMining },
            new WorkAllocation() { WorkType = WorkType.LabouringCrafting },
            new WorkAllocation() { WorkType = WorkType.LabouringLogging },
            new WorkAllocation() { WorkType = WorkType.Cooking }
        };

        public float Age { get { return age; } }
        public void SetAge(float a)
        {
            age = a;
            // Converts years to game seconds at 115200 seconds per 90 years, i.e. 1280 s per year;
            // age 18 gives 23040. Update recomputes age from timeElapsed each frame, so setting
            // age alone would be overwritten.
            timeElapsed = (age / 90f) * 115200f;
        }

        public AgeType AgeType
        {
            // Brackets are inclusive on the upper bound: 2 is Baby, 18 is still Child, 18.01 is
            // Adult, above 60 is Elderly.
            get { return age <= 2 ? AgeType.Baby : age <= 18 ? AgeType.Child : age <= 60 ? AgeType.Adult : AgeType.Elderly; }
        }

        public bool IsWorkable(WorkType workType)
        {
            // Returns false when no entry exists for the type, not only when the entry is
            // disabled.
            var workAlloc = workAllocation.FirstOrDefault(w => w.WorkType == workType);
            return workAlloc != null && workAlloc.Enabled;
        }

        public PropertyNotification PropertyNotification
        {
            get { return propNotify; }
        }
        public string FirstName { get { return firstName; } }
        public string LastName { get { return lastName; } }
        public Gender Gender
        {
            get { return gender; }
            set { gender = value; }
        }
        public Ethnicity Ethnicity
        {
            get { return ethnicity; }
            set { ethnicity = value; }
        }

        /// <summary>
        /// Omits the separating space when the last name is null or empty, so a single name yields
        /// just the first name.
        /// </summary>
        public string FullName { get { return FirstName + (string.IsNullOrEmpty(lastName) ? string.Empty : " " + LastName); } }
        public GameObject OwnedBed { get { return bed; } }
        public bool HasBed { get { return bed != null; } }
        public int IdleTimeoutSeconds
        {
            get { return idleTimeoutSeconds; }
            set { this.idleTimeoutSeconds = value; }
        }

        public void AssignIdentifier(string nameID, string ageID)
        {
            this.nameID = nameID;
            this.ageID = ageID;
        }



        // Thoughts
        public const string ThoughtsPropertyName = "Thoughts";
        private PropertyNotification propNotify = new PropertyNotification();
        [SerializeField]
        private List<string> thoughts = new List<string>();
        private const float UPDATE_THOUGTS_TIME = 10f;
        [SerializeField]
        private float elapsed = 0;

        // Relationships
        [SerializeField]
        private float findPartnerElapsed = 0;
        [SerializeField]
        private float findPartnerTargetTime = 0;

        public string[] Thoughts
        {
            get { return thoughts.ToArray(); }
        }

        public GameObject Partner { get { return partner; } }
        public GameObject Parent1 { get { return parent1; } }
        public GameObject Parent2 { get { return parent2; } }
        public IEnumerable<GameObject> Siblings { get { return siblings; } }
        public IEnumerable<GameObject> Children { get { return children; } }

        public AssignedSkills Skills
        {
            get { return _assignedSkills; }
        }

        public Burden ToolBurden
        {
            get { return _toolBurden; }
        }

        public CommandQueue CommandQueue
        {
            get { return _commandQueue; }
        }

        public Health Health
        {
            get { return _health; }
        }

        public WaypointManager WaypointManager
        {
            get { return _waypointManager; }
        }

        public Pathfinder PathFinder
        {
            get { return _pathFinder; }
        }

        public DiseaseController Disease { get { return _disease; } }

        /// <summary>
        /// The reciprocal call passes selfSet=false so the partner doesn't call back again; each
        /// side then tells other peers about its own new partner via SyncPartner.
        /// </summary>
        public void AssignPartner(GameObject newPartner, bool selfSet = true)
        {
            partner = newPartner;
            if (selfSet)
                newPartner.GetComponent<KinInfo>().AssignPartner(gameObject, false);

            var id = newPartner.GetComponent<SimpleNetworkedMonoBehavior>().NetworkedId;
            RPC("SyncPartner", NetworkReceivers.Others, new object[] { id });
        }

        [BRPC]
        void SyncPartner(ulong pid)
        {
            // Resolves the partner from its network id on the receiving peer.
            partner = ForgeHelper.GetNetworkedGameObject(pid);
        }

        public void DebugFindPartner()
        {
            if (this.partner == null)
                this.FindPartner();
        }

        /// <summary>
        /// Makes one attempt: picks a single random other Kin by ordering on fresh Guids and
        /// returns without pairing on the first failed rule (family, already partnered, same-gender
        /// quota, under 18, age gap over 8 years).
        /// </summary>
        private void FindPartner()
        {
            var next = AllKin.Where(k => k != gameObject);
            var candidates = next.OrderBy(a => Guid.NewGuid());
            GameObject partner = candidates.First();

            if (siblings.Contains(partner) || children.Contains(partner)) return;
            if (this.parent1 == partner || this.parent2 == partner) return;

            var kInfo = partner.GetComponent<KinInfo>();

            if (kInfo.Partner != null)
                return;

            // Counts individuals in same-gender pairs, so each such couple adds 2.
            int existing = CountExistingPartnerships(false);

            // The balance threshold is chosen once, lazily, as a random fraction in 0.05–0.5 and
            // kept in GameSettings for all Kin.
            if (GameSettings.BalancePCT == 0f)
                GameSettings.BalancePCT = HelperMethods.Random.NextFloat(0.05f, 0.5f);

            // Same-gender pairing is refused once the share of Kin in same-gender pairs exceeds
            // the threshold, e.g. 2 couples among 20 Kin gives 4/20 = 0.2, refused if BalancePCT
            // is 0.15.
            if (gender == kInfo.gender && (float)existing / AllKin.Count > GameSettings.BalancePCT)
                return;



            if (kInfo.Age < 18)
                return;

            if (Mathf.Abs(kInfo.Age - this.Age) > 8f)
                return;

            // Partnership is recorded on both sides first, then a FormRelationshipAction aimed at
            // the partner is queued as work.
            this.AssignPartner(partner);

            var relAction = gameObject.AddComponent<FormRelationshipAction>();
            var command = new Command(relAction, partner);

            gameObject.GetComponent<CommandQueue>().AddWork(command);
        }

        /// <summary>
        /// Counts each Kin whose partner has a different gender (diff true) or the same gender
        /// (diff false); a couple is counted once per member.
        /// </summary>
        private static int CountExistingPartnerships(bool diff)
        {
            int count = 0;
            foreach (var person in AllKin)
            {
                var kInfo = person.GetComponent<KinInfo>();
                if(kInfo.Partner != null)
                {
                    var p2Info = kInfo.Partner.GetComponent<KinInfo>();
                    if (diff && kInfo.Gender != p2Info.Gender)
                        count++;
                    else if (!diff && kInfo.Gender == p2Info.Gender)
                        count++;
                }
            }
            return count;
        }

        internal void ReplicateModel()
        {
        }

        void Awake()
        {

            // Network clients skip tracking here.
            if (GameManager.GameMode != GameMode.NetworkClient)
                Engine.ObjectTracker.TrackObject(gameObject);


            speech = GetComponent<SpeechManager>();

            AllKin.Add(gameObject);
            AllKinInfo.Add(this);

            var pItems = GetComponent<PersistenceItems>();
            // Lists the components whose state PersistenceItems saves for this Kin, with this
            // component among them.
            pItems.Components = new Component[] { 
                GetComponent<AssignedSkills>(),
                GetComponent<CommandQueue>(),
                this,
                GetComponent<CharacterSteering>(),
                GetComponent<Health>(),
                GetComponent<WaypointManager>(),
                GetComponent<Pathfinder>(),
                GetComponent<DiseaseController>(),
                GetComponent<global::Code.Attributes.Kin.KinMaker>()
            };
            pItems.IncludeActions = true;
            pItems.IncludeAll = false;

            // Derives the elapsed-time counter from the serialized age so that Update's per-frame
            // age recomputation continues from it.
            timeElapsed = (age / 90f) * 115200f;
        }

        void Start()
        {

            // Random names are only rolled when no name was supplied; SetLastname sets nameSet,
            // but SetFirstName alone does not.
            if (!nameSet)
            {
                SetRandomFirstName();
                SetRandomLastName();
                nameSet = true;
            }
            this.name = string.Format("Kin_[{0}]", this.FullName);

            // Movement components are only switched on for Kin that are not already dead.
            if (this._health.Status != HealthState.Dead)
            {
                this.GetComponent<WaypointManager>().enabled = true;
                this.GetComponent<CharacterSteering>().enabled = true;
            }
        }

        private void SetRandomLastName()
        {
            lastName = GetName("names_surname");
        }

        internal void SetRandomFirstName()
        {
            firstName = gender == Gender.Male ? GetName("names_male") : GetName("names_female");
        }

        public static string GetRandomFirstName(Gender g)
        {
            return g == Gender.Male ? GetName("names_male") : GetName("names_female");
        }

        /// <summary>
        /// Loads a newline-separated name list from Resources and draws random lines, redrawing
        /// whenever the drawn line is empty, such as a trailing blank line.
        /// </summary>
        private static string GetName(string file)
        {
            var nameFile = Resources.Load<TextAsset>(file);
            var names = nameFile.text.Split('\n');
            var name = string.Empty;
            do
            {
                var nameID = HelperMethods.Random.Next(names.Length);
                name = names[nameID];
            }
            while (string.IsNullOrEmpty(name));
            return name;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            AllKin.Remove(this.gameObject);
            AllKinInfo.Remove(this);
            // The object tracker is only touched while the Engine still exists.
            if (!Engine.IsDestroyed)
            {
                Engine.ObjectTracker.UntrackObject(gameObject);
            }
        }

        public void RemoveBed()
        {
            this.bed = null;
        }

        public void SetBed(GameObject bed)
        {
            this.bed = bed;
        }

        public void SetLastname(string lastname)
        {
            nameSet = true;
            this.lastName = lastname;
        }

        public void SetFirstName(string firstname)
        {
            this.firstName = firstname;
        }

        /// <summary>
        /// Runs only where this component is enabled; NetworkStart disables it on non-owners, so
        /// the owner drives thoughts, partner search and ageing.
        /// </summary>
        void Update()
        {
            elapsed += Time.deltaTime;

            if (elapsed >= UPDATE_THOUGTS_TIME)
            {
                // Resets to zero rather than subtracting, so time past the 10 s mark is dropped.
                elapsed = 0;

                ManageNotifyIcon();

                ClearThoughts();
                if (!HasBed)
                    AddThought("I need a bed");

                // Hunger thresholds: exactly 0 is starving, below 0.1 really hungry, up to and
                // including 0.2 hungry; at most one hunger thought is added.
                if (_health.Hunger == 0f) AddThought("I'm starving!!");
                else if (_health.Hunger < 0.1f) AddThought("Really hungry!");
                else if (_health.Hunger <= 0.2f)
                {
                    AddThought("Hungry");
                }

                // Fatigue below 0.05 asks for sleep, below 0.2 is tired.
                if (_health.Fatigue < 0.05f) AddThought("I need to sleep");
                else if (_health.Fatigue < 0.2f) AddThought("Tired");

                // Thoughts are cleared, refilled and then announced, so listeners see the whole
                // new list at once.
                NotifyThoughts();
            }

            if (partner == null && Age >= 18)
            {

                // A zero target means no timer has been drawn yet, so one is drawn before counting
                // starts.
                if (findPartnerTargetTime == 0)
                    this.ComputeTargetTime();

                findPartnerElapsed += Time.deltaTime;
                // After each attempt, successful or not, the timer restarts with a fresh random
                // target.
                if (findPartnerElapsed >= findPartnerTargetTime)
                {
                    findPartnerElapsed = 0;
                    ComputeTargetTime();
                    this.FindPartner();
                }
            }

            timeElapsed += Time.deltaTime;

            // One-shot flag: the animator rebind is sent to all peers, this one included, then
            // cleared.
            if (rebind)
            {
                rebind = false;
                this.RPC("RebindAnims", NetworkReceivers.All);
            }

            var originalType = AgeType;
            var originalAge = age;

            // Age is always recomputed from timeElapsed, so time spent here sets the age.
            age = timeElapsed / 115200f * 90f;
            // Peers get UpdateAge only when the whole-year part rises, e.g. 17.99 to 18.0, not
            // every frame.
            var flooredAge = (int)age - (int)originalAge;
            if (flooredAge > 0)
                this.RPC("UpdateAge", NetworkReceivers.Others, age);

            // Latched until Grow consumes it, so a bracket change is not lost if Grow runs later.
            if (originalType != AgeType)
                growRequired = true;

            // The flag makes the age 89 speech and the delayed death happen once.
            if (!oldAgeSpeech && age >= 89f)
            {
                oldAgeSpeech = true;
                speech.Say("VeryOld");
                StartCoroutine(GonnaDieSoon());
            }
        }

        /// <summary>
        /// Shows the icon with a Sick tooltip while diseased and hides it otherwise; refreshed on
        /// the 10 s thought cycle.
        /// </summary>
        private void ManageNotifyIcon()
        {
            if (_disease.IsSick)
            {
                _notifyIcon.SetTooltip("Sick");
                _notifyIcon.ToggleNotification(true);
            }
            else {  _notifyIcon.ToggleNotification(false); }
            
        }

        /// <summary>
        /// Waits one thought interval (10 s) after the old-age speech, then kills the Kin with an
        /// old-age cause.
        /// </summary>
        private IEnumerator GonnaDieSoon()
        {
            yield return new WaitForSeconds(UPDATE_THOUGTS_TIME);
            _health.Kill("Peacefully died of old age");
        }

        /// <summary>
        /// Rebuilds the model for the current AgeType, gender and ethnicity when the latch is set
        /// or forced, then clears the latch.
        /// </summary>
        public void Grow(bool force = false)
        {
            if (growRequired || force)
            {
                speech.Say("GrowUp");
                growRequired = false;
                GetComponent<global::Code.Attributes.Kin.KinMaker>().Grow(this.AgeType, gender, ethnicity);
            }
        }

        [BRPC]
        void UpdateAge(float a)
        {
            age = a;
        }

        [BRPC]
        void RebindAnims()
        {
            GetComponent<Animator>().Rebind();
        }

        private void ComputeTargetTime()
        {
            // Partner attempts happen every 900–3600 s of play time (15 to 60 minutes).
            findPartnerTargetTime = HelperMethods.Random.NextFloat(900f, 3600f);
        }

        /// <summary>
        /// On the owner this runs locally and forwards to others; receivers are not owners, so they
        /// don't forward again. AddThought and NotifyThoughts follow the same pattern.
        /// </summary>
        [BRPC]
        void ClearThoughts()
        {
            thoughts.Clear();
            if (IsOwner)
                RPC("ClearThoughts", NetworkReceivers.Others);
        }

        /// <summary>
        /// Clears the list locally only, with no replication or change notification.
        /// </summary>
        internal void RemoveThoughts()
        {
            thoughts.Clear();
        }

        [BRPC]
        void AddThought(string thought)
        {
            thoughts.Add(thought);
            if (IsOwner)
                RPC("AddThought", NetworkReceivers.Others, thought);
        }

        [BRPC]
        void NotifyThoughts()
        {
            propNotify.NotifyPropertyChanged(ThoughtsPropertyName);
            if (IsOwner)
                RPC("NotifyThoughts", NetworkReceivers.Others);
        }

        /// <summary>
        /// Non-owners hand simulation to the owner by disabling action, command, movement signal
        /// and health components and this one, then ask the server for current data.
        /// </summary>
        protected override void NetworkStart()
        {
            base.NetworkStart();
            if (!IsOwner)
            {
                HelperMethods.DisableComponent<ActionsTaken>(gameObject);
                HelperMethods.DisableComponent<CommandQueue>(gameObject);
                HelperMethods.DisableComponent<SignalMove>(gameObject);
                HelperMethods.DisableComponent<Health>(gameObject);
                enabled = false;
                RPC("RequestData", NetworkReceivers.Server);
            }
        }

        /// <summary>
        /// Runs on the server: replies only to the requesting peer with names, a partner flag plus
        /// network id (0 when none) and the thoughts serialized as bytes.
        /// </summary>
        [BRPC]
        void RequestData()
        {
            var pid = partner != null ? partner.GetComponent<SimpleNetworkedMonoBehavior>().NetworkedId : 0ul;
            var thoughtData = ForgeHelper.ConvertToByteArray<List<string>>(thoughts);
            AuthoritativeRPC("SendData", OwningNetWorker, CurrentRPCSender, false, firstName, lastName, partner != null, pid, thoughtData);
        }

        /// <summary>
        /// The partner id is resolved only when the flag says one exists, so id 0 is never looked
        /// up.
        /// </summary>
        [BRPC]
        void SendData(string fn, string ln, bool hasPartner, ulong pid, byte[] thoughtData)
        {
            firstName = fn;
            lastName = ln;
            if (hasPartner)
                partner = ForgeHelper.GetNetworkedGameObject(pid);
            thoughts = ForgeHelper.ConvertFromByteArray<List<string>>(thoughtData);
        }

        /// <summary>
        /// Moves the Kin from the live sets to DeadKin; the owner forwards the call so every peer's
        /// sets agree.
        /// </summary>
        [BRPC]
        public void Remove()
        {
            DeadKin.Add(gameObject);
            AllKin.Remove(gameObject);
            AllKinInfo.Remove(this);
            if (IsOwner)
                RPC("Remove", NetworkReceivers.Others);
        }

        /// <summary>
        /// Adds an entry for a type that has none (such as Research) rather than ignoring it.
        /// </summary>
        public void SetWorkable(WorkType workType, bool value)
        {
            var workAlloc = workAllocation.FirstOrDefault(w => w.WorkType == workType);
            if (workAlloc == null)
            {
                workAlloc = new WorkAllocation() { WorkType = workType };
                workAllocation.Add(workAlloc);
            }
            workAlloc.Enabled = value;
        }

        /// <summary>
        /// Maps a tool's block definition name to the work it enables; names not listed leave
        /// allocations unchanged.
        /// </summary>
        public void SetWorkable(Item tool, bool value)
        {
            switch (tool.Block.GetDefinition().Name)
            {
                case "Axe":
                    SetWorkable(WorkType.LabouringLogging, value);
                    break;
                case "Hoe":
                    SetWorkable(WorkType.FarmingCrops, value);
                    break;
                case "Hammer":
                    SetWorkable(WorkType.LabouringCrafting, value);
                    break;
                case "Pick":
                    SetWorkable(WorkType.LabouringMining, value);
                    break;
                case "Bucket":
                    SetWorkable(WorkType.FarmingMilking, value);
                    break;
                case "Shears":
                    SetWorkable(WorkType.FarmingShearing, value);
                    break;
            }
        }

        /// <summary>
        /// Action types not listed are always allowed; Plant, Till and Harvest share crop farming,
        /// and CraftItem and Operate share crafting.
        /// </summary>
        public bool IsAllocatedTo(ActionType actionType)
        {
            bool allocated = true;
            switch (actionType)
            {
                case ActionType.Chop:
                    allocated = IsWorkable(WorkType.LabouringLogging);
                    break;
                case ActionType.Herd:
                    allocated = IsWorkable(WorkType.FarmingShepherding);
                    break;
                case ActionType.KillAnimal:
                    allocated = IsWorkable(WorkType.FarmingHunting);
                    break;
                case ActionType.Mine:
                    allocated = IsWorkable(WorkType.LabouringMining);
                    break;
                case ActionType.Plant:
                    allocated = IsWorkable(WorkType.FarmingCrops);
                    break;
                case ActionType.Till:
                    allocated = IsWorkable(WorkType.FarmingCrops);
                    break;
                case ActionType.Harvest:
                    allocated = IsWorkable(WorkType.FarmingCrops);
                    break;
                case ActionType.CraftItem:
                    allocated = IsWorkable(WorkType.LabouringCrafting);
                    break;
                case ActionType.Collect:
                    allocated = IsWorkable(WorkType.FarmingCollecting);
                    break;
                case ActionType.Milk:
                    allocated = IsWorkable(WorkType.FarmingMilking);
                    break;
                case ActionType.Shear:
                    allocated = IsWorkable(WorkType.FarmingShearing);
                    break;
                case ActionType.Operate:
                    allocated = IsWorkable(WorkType.LabouringCrafting);
                    break;
                case ActionType.Cook:
                    allocated = IsWorkable(WorkType.Cooking);
                    break;
                default:
                    allocated = true;
                    break;
            }
            return allocated;
        }

        /// <summary>
        /// Counts enabled entries; WorkableCount, HasAnyWorkAssigned and GetWorkables all read the
        /// same list.
        /// </summary>
        public int WorkableCount()
        {
            return workAllocation.Count(w => w.Enabled);
        }

        /// <summary>
        /// All farming work trains Farming, and Cooking and Research train Crafting; values outside
        /// the enum throw.
        /// </summary>
        public static SkillName GetWorkSkill(WorkType workType)
        {
            switch (workType)
            {
                case WorkType.FarmingCrops:
                case WorkType.FarmingHunting:
                case WorkType.FarmingShearing:
                case WorkType.FarmingMilking:
                case WorkType.FarmingShepherding:
                case WorkType.FarmingCollecting:
                    return SkillName.Farming;
                case WorkType.LabouringMining:
                    return SkillName.Mining;
                case WorkType.LabouringCrafting:
                    return SkillName.Crafting;
                case WorkType.LabouringLogging:
                    return SkillName.Logging;
                case WorkType.Cooking:
                    return SkillName.Crafting;
                case WorkType.Research:
                    return SkillName.Crafting;
                default:
                    throw new ArgumentOutOfRangeException("workType");
            }
        }

        public bool HasAnyWorkAssigned()
        {
            return workAllocation.Any(w => w.Enabled);
        }

        /// <summary>
        /// Splits at the first space: "Ada Mae Brown" gives first name "Ada" and last name "Mae
        /// Brown"; a single word leaves the last name empty.
        /// </summary>
        public void SetName(string fullname)
        {
            var parts = fullname.Split(' ');
            firstName = parts[0];
            lastName = fullname.Substring(parts[0].Length).Trim();
            this.name = string.Format("Kin_[{0}]", this.FullName);
        }

        /// <summary>
        /// Both parents must be non-null, because this Kin is appended to each parent's children
        /// list.
        /// </summary>
        public void SetParents(GameObject p1, GameObject p2)
        {
            parent1 = p1;
            parent2 = p2;
            var p1Info = p1.GetComponent<KinInfo>();
            p1Info.children.Add(gameObject);
            var p2Info = p2.GetComponent<KinInfo>();
            p2Info.children.Add(gameObject);
        }

        /// <summary>
        /// Rebuilds siblings as the distinct union of both parents' children minus this Kin, so
        /// half-siblings are included; both parents must be set.
        /// </summary>
        public void UpdateSiblings(bool updateAll = true)
        {
            var p1Info = parent1.GetComponent<KinInfo>();
            var p2Info = parent2.GetComponent<KinInfo>();
            siblings.Clear();
            foreach (var child in p1Info.children.Concat(p2Info.children).Distinct().ToArray())
            {
                if (child != gameObject)
                    siblings.Add(child);
            }

            // Each sibling refreshes once with updateAll false, which stops the refresh from
            // recursing back.
            if (updateAll)
                siblings.ForEach(s => s.GetComponent<KinInfo>().UpdateSiblings(false));
        }

        public IEnumerable<WorkType> GetWorkables()
        {
            // The result is deferred, so it reflects allocation changes made after the call.
            return workAllocation.Where(w => w.Enabled).Select(w => w.WorkType);
        }
    }
}
