/*
 * Tracks one character's fatigue, hunger and health status and turns them into sleep, eat and die
 * commands on its CommandQueue. Once the scene is ready, Update drains fatigue, runs sleep and
 * speech checks on a staggered tick, and steps a hunger state machine: Normal becomes Hungry after
 * one simulated day, a meal attempt then returns it to Normal or marks it Starving, and Starving
 * leads to DeathSoon and finally Kill. Fatigue, hunger and status changes go to other peers by RPC
 * and to local listeners through PropertyNotification. Kill queues a DieAction, Die tears the
 * character down, and OnDeserialize reattaches pending actions and replays a saved death.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Assets.Code.Behaviour;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Disease;
using Assets.Code.Forge;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Pathfinding;
using Assets.Code.Persistence;
using Assets.Code.Plants;
using Assets.Code.UI.Speech;
using Assets.Code.Utility;
using BeardedManStudios.Network;
using UnityEngine;


namespace Assets.Code.Attributes
{   
    public class Health : SimpleNetworkedMonoBehavior
    {
        /// <summary>
        /// Reason text passed to Kill and exposed through ReasonForDeath.
        /// </summary>
        [SerializeField]
        private string diedReason;

        public const string FATIGUE_PROPERTY = "Fatigue";
        public const string HUNGER_PROPERTY = "Hunger";

        /// <summary>
        /// Raised with FATIGUE_PROPERTY or HUNGER_PROPERTY on every local assignment and every
        /// received RPC, so listeners can refresh.
        /// </summary>
        PropertyNotification propNotify = new PropertyNotification();

        /// <summary>
        /// Last fatigue and hunger values sent to other peers; the setters send again only once the
        /// value has moved at least 0.01 away from these.
        /// </summary>
        private float lastFatigue = 0;
        private float lastHunger = 0;

        /// <summary>
        /// Kept within 0..1; when it reaches 0, SleepIfRequired queues sleep.
        /// </summary>
        [SerializeField]
        private float fatigue = 1.0f;

        /// <summary>
        /// Set to a fixed level by each meal in EatFood; the hunger state machine runs on
        /// _timeSinceEaten, not on this value.
        /// </summary>
        [SerializeField]
        private float hunger = 1f;

        [SerializeField]
        private HealthState healthStatus = HealthState.Good;

        [SerializeField]
        private HungerState _hungerState = HungerState.Normal;

        /// <summary>
        /// Set once Die has run, so a later live call to Die returns early.
        /// </summary>
        [SerializeField]
        private bool deathComplete = false;

        public GameObject[] TombstonePrefabs;

        private CommandQueue workQueue;
        
        private KinInfo kinInfo;

        private SpeechManager speech;

        /// <summary>
        /// Fatigue cost per action name, charged each time ActionsTaken reports that name; filled
        /// by AddFatigueActionImpact.
        /// </summary>
        private readonly Dictionary<string, float> actionImpactRegister = new Dictionary<string, float>();

        private Pathfinder pathFinder;

        private DiseaseController diseaseController;

        /// <summary>
        /// Seconds since the last sleep and speech check, compared with 1 + rnd in Update.
        /// </summary>
        [SerializeField]
        private float commonBehaviourElapsed = 0;

        /// <summary>
        /// Drawn in Awake from [1, 3), so each character checks every 2 to 4 seconds and characters
        /// do not all check on the same frame.
        /// </summary>
        [SerializeField]
        private double rnd;

        /// <summary>
        /// Starts at 30 so the very first speech check is already allowed to speak.
        /// </summary>
        private float talkTime = 30f;

        /// <summary>
        /// Current sleep action component; its target is the owned bed or a temporary GroundBed
        /// object, and both are cleaned up in OnFinishedSleeping.
        /// </summary>
        [SerializeField]
        private SleepAction sleepAction;

        [SerializeField]
        private GameObject bedTarget;

        /// <summary>
        /// Current meal action; its target is a reserved table chair or a temporary GroundEat
        /// object, cleaned up in OnFinishedEating.
        /// </summary>
        [SerializeField]
        private EatAction eatAction;

        [SerializeField]
        private GameObject eatTarget;

        [SerializeField]
        private DateTime lastEatTime = DateTime.MinValue;

        /// <summary>
        /// Every Health that has reached Start, shared across all characters.
        /// </summary>
        public static HashSet<Health> AllHealth = new HashSet<Health>();

        /// <summary>
        /// Idle fatigue loss per second before the disease modifier; with a modifier of 1, a full
        /// value of 1 drains to 0 in about 1140 seconds.
        /// </summary>
        const float FATIGUE_IDLE = 0.000877193f;
        
        public string ReasonForDeath
        {
            get { return diedReason; }
        }

        public PropertyNotification PropertyNotification
        {
            get { return propNotify; }
        }

        /// <summary>
        /// True only while the current sleep action has started and not yet finished; false when no
        /// sleep action exists.
        /// </summary>
        public bool Sleeping => sleepAction != null
            && sleepAction.Finished == false &&
            sleepAction.Started;

        public float Fatigue
        {
            get
            {
                return fatigue;
            }
            set
            {
                // Listeners are notified on every assignment, even when the clamped value is
                // unchanged.
                fatigue = Mathf.Clamp(value, 0f, 1f);
                propNotify.NotifyPropertyChanged(FATIGUE_PROPERTY);
                // Network updates are throttled: with 0.50 last sent, assigning 0.495 sends
                // nothing, while 0.49 is sent and becomes the new reference.
                if (Mathf.Abs(lastFatigue - fatigue) >= 0.01f)
                {
                    lastFatigue = fatigue;
                    RPC("NotifyFatigue", BeardedManStudios.Network.NetworkReceivers.Others, fatigue);
                }
            }
        }

        /// <summary>
        /// Receiver side of the fatigue update; writes the value without clamping and without
        /// resending, so peers do not echo it back.
        /// </summary>
        [BRPC]
        void NotifyFatigue(float f)
        {
            fatigue = f;
            propNotify.NotifyPropertyChanged(FATIGUE_PROPERTY);
        }

        public float Hunger
        {
            get
            {
                return hunger;
            }
            set
            {
                // Only floored at 0; values above 1 are kept as given.
                hunger = value;
                if (hunger < 0)
                {
                    hunger = 0;
                }
                propNotify.NotifyPropertyChanged(HUNGER_PROPERTY);
                if (Mathf.Abs(lastHunger - hunger) >= 0.01f)
                {
                    lastHunger = hunger;
                    RPC("NotifyHunger", BeardedManStudios.Network.NetworkReceivers.Others, hunger);
                }
            }
        }

        /// <summary>
        /// Receiver side of the hunger update, applied without resending.
        /// </summary>
        [BRPC]
        void NotifyHunger(float h)
        {
            hunger = h;
            propNotify.NotifyPropertyChanged(HUNGER_PROPERTY);
        }

        public HealthState Status
        {
            get
            {
                return healthStatus;
            }
            set
            {
                // Only an actual change is sent, as an int that SetHealthStatus casts back to
                // HealthState.
                if ( value != healthStatus )
                {
                    RPC("SetHealthStatus", BeardedManStudios.Network.NetworkReceivers.Others, (int) value);
                }
                healthStatus = value;
            }
        }

        [BRPC]
        void SetHealthStatus(int hs)
        {
            healthStatus = (HealthState)hs;
        }

        public HungerState HungerState
        {
            get { return _hungerState; }
        }

        private void Awake()
        {
            // MinValue means no saved time, so a new character starts from the current time of
            // day.
            if (lastEatTime == DateTime.MinValue)
            {
                lastEatTime = Engine.TimeOfDay;
            }
            rnd = 1 + (HelperMethods.Random.NextDouble() * 2);
            workQueue = GetComponent<CommandQueue>();
            kinInfo = GetComponent<KinInfo>();
            speech = GetComponent<SpeechManager>();
            pathFinder = GetComponent<Pathfinder>();
            diseaseController = GetComponent<DiseaseController>();
            // These names must match the strings ActionsTaken reports; registering a name twice
            // throws, because the register uses Dictionary.Add.
            AddFatigueActionImpact("Walking", 3e-05f);
            AddFatigueActionImpact("Chop", 0.0003f);
            AddFatigueActionImpact("Build", 0.0008f);
            // Subscribed after diseaseController is set, since the handler reads it on every
            // reported action.
            HandleActions();
            // The setter sends an RPC only if this differs from the current status.
            Status = HealthState.Good;
        }

        void Start()
        {
            // Registered in Start, so AllHealth holds only components that have started.
            AllHealth.Add(this);
        }

        [OnLateDeserialized]
        public void OnDeserialize(StreamingContext context)
        {
            // A character saved as dead replays Die with loaded set, which skips the chat message
            // and tombstone, and then calls kinInfo.Remove.
            if (Status == HealthState.Dead)
            {
                Die(true);
                kinInfo.Remove();
            }
            // If the field came back null, the component found on the GameObject is used instead.
            if (sleepAction == null)
            {
                sleepAction = GetComponent<SleepAction>();
            }
            if ( sleepAction != null )
            {
                // Hooks cleanup to the loaded sleep action so its target and component are
                // released when it ends.
                sleepAction.ActionFinishedEvent += OnFinishedSleeping;
            }
            if (eatAction == null)
            {
                eatAction = GetComponent<EatAction>();
            }
            if (eatAction != null)
            {
                // A meal that already finished is cleaned up at once; one still running gets
                // cleanup hooked to its end.
                if (eatAction.Finished)
                {
                    OnFinishedEating(eatAction);                    
                }
                else
                {
                    eatAction.ActionFinishedEvent += OnFinishedEating;
                }
                // A meal action that the work queue does not hold is cleaned up as well.
                if ( ! workQueue.HasAction(eatAction) )
                {
                    OnFinishedEating(eatAction);
                }
            }
        }

        void Update()
        {
            // Nothing drains or ages before the scene is ready.
            if (!GameManager.SceneReady)
                return;
            talkTime += Time.deltaTime;
            // Idle drain applies whatever the status; it stops after Die because Die disables this
            // component.
            Fatigue -= FATIGUE_IDLE * Time.deltaTime * diseaseController.ComputeFatigueModifier();
            if (Status != HealthState.Dead && Status != HealthState.Dying)
            {
                // The queue is re-enabled every frame for a living character, since Die is the
                // code that disables it.
                if (!workQueue.enabled)
                {
                    workQueue.enabled = true;
                }
                commonBehaviourElapsed += Time.deltaTime;
                // Sleep and speech checks run on the staggered tick rather than every frame.
                if (commonBehaviourElapsed >= 1 + rnd)
                {
                    commonBehaviourElapsed = 0;
                    SleepIfRequired();
                    ManageSpeech();
                }
                // Hunger is stepped every frame unless the character is dying or dead.
                UpdateHunger();
            }
        }

        private void ManageSpeech()
        {
            // talkTime is only checked on behaviour ticks, so a complaint comes at most once per
            // 30 seconds, and only when fatigue is exactly 0, no sleep is queued and a coin flip
            // passes.
            if ( talkTime >= 30f )
            {
                talkTime = 0;
                if (Fatigue == 0 && !AlreadySleeping() && HelperMethods.Random.NextDouble() < 0.5)
                {
                    // The speech key depends on whether the character owns a bed.
                    speech.Say(kinInfo.HasBed ? "FatigueLow" : "FatigueLowNoBed");
                }
            }
        }

        private void UpdateHunger()
        {
            switch(_hungerState)
            {
                // Normal only accumulates time; one simulated day (86400 simulated seconds)
                // without a meal makes the character Hungry.
                case HungerState.Normal:
                    AdvanceHungerTime();
                    if (_timeSinceEaten >= DaysToSeconds(1))
                    {
                       _hungerState = HungerState.Hungry;
                    }
                    break;
                // Hungry does not advance _timeSinceEaten; it retries a meal every 20 seconds, and
                // each attempt sets Normal on success or Starving on failure.
                case HungerState.Hungry:
                    TryEat();                    
                    break;
                case HungerState.Starving:
                    TryEat();
                    AdvanceHungerTime();
                    // Three simulated days without food raises an alert, moves to DeathSoon and
                    // restarts the repeat-alert timer.
                    if (_timeSinceEaten >= DaysToSeconds(3))
                    {
                        RaiseStarvationAlert();
                        _hungerState = HungerState.DeathSoon;
                        _timeSinceLastStarvingAlert = 0f;
                    }
                    break;
                case HungerState.DeathSoon:
                    TryEat();
                    AdvanceHungerTime();
                    _timeSinceLastStarvingAlert += Time.deltaTime;
                    // _tryEatElapsed is 0 only on a frame where TryEat has just run a meal
                    // attempt, so death at five simulated days comes right after a failed attempt;
                    // a successful one has already reset _timeSinceEaten.
                    if (_timeSinceEaten >= DaysToSeconds(5) && _tryEatElapsed == 0)
                    {
                        Kill("Starvation");
                    }
                    else if (_timeSinceLastStarvingAlert >= 60f * 5)
                    {
                        _timeSinceLastStarvingAlert = 0f;
                        RaiseStarvationAlert();
                    }
                    break;
                case HungerState.Dead:
                    break;
                default:
                    break;
            }
        }

        private static int DaysToSeconds(int days)
        {
            // 1 gives 86400, 3 gives 259200 and 5 gives 432000 simulated seconds, compared with
            // _timeSinceEaten.
            return days * 24 * 60 * 60;
        }

        private void RaiseStarvationAlert()
        {
            ChatController.Instance.DisplayMessage(MessageImportance.Critical, kinInfo.FullName + " is Starving!");
        }

        /// <summary>
        /// Simulated seconds since the last successful meal; reset only in CreateEatAction.
        /// </summary>
        [SerializeField]
        private float _timeSinceEaten = 0;

        /// <summary>
        /// Real seconds since the last repeated starvation alert in DeathSoon.
        /// </summary>
        [SerializeField]
        private float _timeSinceLastStarvingAlert = 0;

        /// <summary>
        /// Real seconds since the last meal attempt; TryEat fires an attempt at 20.
        /// </summary>
        [SerializeField]
        private float _tryEatElapsed = 0;

        private void TryEat()
        {
            _tryEatElapsed += Time.deltaTime;
            // Resetting before the attempt is what lets the DeathSoon check see 0 on the attempt
            // frame.
            if (_tryEatElapsed >= 20f)
            {
                _tryEatElapsed = 0;
                CreateEatAction();
            }
        }

        private void AdvanceHungerTime()
        {
            // Converts real to simulated seconds: the disease modifier adds to a base rate of 1,
            // then the result is scaled by 86400 / LengthOfDaySeconds; with a 1200-second day and
            // modifier 0, one real second adds 72, so a simulated day passes in 1200 real seconds.
            float extraImpact = Time.deltaTime * (1 + diseaseController.ComputeHungerModifier());
            extraImpact = extraImpact / Engine.LengthOfDaySeconds * 86400f;
            _timeSinceEaten += extraImpact;
        }

        private void CreateEatAction()
        {
            GameObject target;
            // The nearest reachable table chair is preferred; its reservation is held until the
            // meal finishes or fails.
            if ( FindAvailableTable(out target) )
            {                
            }
            else
            {
                // With no table, a temporary GroundEat target is placed on a free ground spot; the
                // failure branch uses this name to tell it from a chair.
                target = Instantiate(Engine.GenericCommandTargetPrefab);
                target.name = "GroundEat";
                target.transform.SetParent(gameObject.transform);
                target.transform.SetParent(this.transform);
                target.transform.position = FindPlaceToSleepOnGround(transform.position);
                WorkPlace wp = target.AddComponent<WorkPlace>();
                // A single workplace location at the target itself.
                wp.AddLocation(Coordinate.Zero);
            }
            ushort foodID;
            // Food leaves the global inventory before the action runs; the hunger level it gives
            // depends on whether the target is a table chair.
            if ( EatFood(target.CompareTag("Table"), out foodID) )
            {
                eatAction = gameObject.AddComponent<EatAction>();
                eatTarget = target;
                eatAction.SetFoodModelID(foodID);
                Command eat = new Command(eatAction, eatTarget);
                // Hooked before queuing so cleanup runs when the meal finishes.
                eat.Action.ActionFinishedEvent += OnFinishedEating;
                workQueue.AddWork(eat);
                // The meal counts from the moment it is queued: state and timer reset now, not
                // when the action completes.
                _hungerState = HungerState.Normal;
                _timeSinceEaten = 0;
            }
            else
            {
                // On failure the target is freed: the ground target is destroyed, a chair
                // reservation is released.
                if ( target.name == "GroundEat")
                {                    
                    GameObject.Destroy(target);
                }
                else
                {
                    target.GetComponentInParent<Table>().ReleaseChair(target);
                }
                // Failure sets Starving whatever the current state, including DeathSoon.
                _hungerState = HungerState.Starving;
                ChatController.Instance.DisplayMessage(MessageImportance.Critical, kinInfo.FullName + " is Starving!");
            }
        }

        private void OnFinishedEating(BaseAction a)
        {
            // Only chair targets hold a reservation that must be released.
            if (eatTarget != null && eatTarget.CompareTag("Table"))
            {
                eatTarget.GetComponentInParent<Table>().ReleaseChair(eatTarget);
            }
            // Destroys the action component and clears the field so SleepIfRequired-style checks
            // and later meals start fresh.
            Destroy(a);
            eatAction = null;
        }

        private bool FindAvailableTable(out GameObject chair)
        {
            // Tables are tried nearest first by squared distance.
            foreach(Table t in Table.allTables.OrderBy(t => (t.transform.position - this.transform.position).sqrMagnitude))
            {
                // ReserveChair claims a chair; the claim is released below if no location around
                // it is pathable.
                if (t.ReserveChair(out chair))
                {
                    WorkPlace wp = chair.GetComponent<WorkPlace>();
                    if (wp == null)
                    {
                        wp = chair.AddComponent<WorkPlace>();                            
                        // A chair without a WorkPlace gets one covering the offsets from (-2,0,-2)
                        // to (2,1,2) around it.
                        CubicIterator iter = new CubicIterator(-new Coordinate(2, 0, 2), new Coordinate(2, 1, 2));
                        foreach (Coordinate c in iter)
                        {
                            wp.AddLocation(c);
                        }
                    }
                    foreach(Coordinate c in wp.AllLocations)
                    {
                        // Each offset is added to the chair's block coordinate (position minus
                        // half a block); the first pathable one accepts the chair.
                        Coordinate loc = (chair.transform.position - HelperMethods.HalfVector3).ToCoordinate() + c;
                        if (pathFinder.IsPathable(loc))
                        {
                            return true;
                        }
                    }
                    t.ReleaseChair(chair);
                }
            }
            // No table has a reserved chair with a reachable location.
            chair = null;
            return false;
        }

        private bool EatFood(bool atTable, out ushort foodID)
        {
            Item[] allFoodItems = Engine.GlobalInventory.PeekItems("Food").ToArray();
            // Sorted by meal type in descending enum order, so higher-valued meal types are
            // considered first.
            Item[] bestFood = allFoodItems.OrderByDescending(f => Engine.FoodRegister.FoodDatabase[f.Block].mealType).ToArray();

            float totalNV = 0;
            List<Item> foodItemsToRemove = new List<Item>();
            foreach (Item f in bestFood)
            {
                if (f.Quantity > 0)
                {
                    var fd = Engine.FoodRegister.FoodDatabase[f.Block];
                    // Ingredients and items without nutrition value are skipped.
                    if (fd.mealType != MealType.Ingredient && fd.nV > 0)
                    {
                        for (int i = 0; i < f.Quantity; i++)
                        {
                            // Only applies while nothing is pooled; once nutrition accumulates,
                            // later units join the pool even if their meal type is known.
                            if (totalNV == 0 && fd.mealType != MealType.Unknown)
                            {
                                // As soon as we find cooked food, eat that. E.g. don't eat all raw food first...
                                foodID = f.Block.ID;
                                Engine.GlobalInventory.RemoveItem(new Item(f.Block, 1));
                                switch (fd.mealType)
                                {
                                    case MealType.Basic:
                                        // Hunger is set, not added: Basic gives 0.6 at a table and
                                        // 0.3 on the ground, Gourmet 1.0 and 0.6, anything else
                                        // 0.3.
                                        Hunger = atTable ? 0.6f : 0.3f;
                                        break;
                                    case MealType.Gourmet:
                                        Hunger = atTable ? 1.0f : 0.6f;
                                        break;
                                    default:
                                        Hunger = 0.3f;
                                        break;
                                }
                                return true;
                            }
                            else
                            {
                                // Unknown meal types are pooled unit by unit; three units of nV 40
                                // reach 120 on the third, so all three are removed and Hunger
                                // becomes 0.3.
                                foodID = f.Block.ID;
                                Item fcopy = new Item(f.Block, 1);
                                foodItemsToRemove.Add(fcopy);                                
                                totalNV += fd.nV;
                                if (totalNV >= 100)
                                {
                                    Hunger = 0.3f;
                                    foodItemsToRemove.ForEach(Engine.GlobalInventory.RemoveItem);
                                    return true;
                                }
                            }                            
                        }
                    }
                }
            }
            // A pool under 100 removes nothing and the attempt fails.
            foodID = 0;
            return false;
        }

        void BeginDying(string reason)
        {
            // Only one Die command is queued at a time.
            if (!AlreadyDying())
            {
                diedReason = reason;
                // The Status setter pushes Dying to other peers.
                Status = HealthState.Dying;
                // Other work is cleared so the DieAction is the only queued command.
                workQueue.RemoveAllWork();
                DieAction action = gameObject.AddComponent<DieAction>();
                GameObject target = null;
                {
                    // A GroundBed target at the current position, so dying happens where the
                    // character stands.
                    GameObject instance = Instantiate(Engine.GenericCommandTargetPrefab);
                    instance.transform.SetParent(gameObject.transform);
                    instance.name = "GroundBed";
                    instance.transform.position = transform.position;
                    WorkPlace wp = instance.AddComponent<WorkPlace>();
                    wp.AddLocation(Coordinate.Zero);
                    target = instance;
                }
                Command c = new Command(action, target);
                workQueue.AddWork(c);
                WaypointManager wpm = GetComponent<WaypointManager>();
                // Waypoints are cleared so pending movement stops.
                wpm.Clear();
                CharacterSteering steering = GetComponent<CharacterSteering>();
                if (steering != null)
                {
                    steering.FaceDirectionWhenComplete(Vector3.right);
                }
            }
        }

        private bool AlreadyDying()
        {
            // Dying is detected by any queued command whose action type is Die.
            return workQueue.CommandWorkQueue.Any(c => c.Action.ActionType == ActionType.Die);
        }

        void SleepIfRequired()
        {
            // A sleep action still in the queue means nothing more to do; one that has left the
            // queue is cleaned up before a new check.
            if (sleepAction != null)
            {
                if (!workQueue.HasAction(sleepAction))
                {
                    OnFinishedSleeping(sleepAction);    
                }
                else
                {
                    return;
                }
            }
            // Sleep is queued only once fatigue has reached 0.
            if ( Fatigue <= 0 )
            {
                sleepAction = gameObject.AddComponent<SleepAction>();
                if ( ! kinInfo.HasBed )
                {
                    // Claims a free bed first when the character has none.
                    TryAutoAllocateBed();
                }
                if ( kinInfo.HasBed )
                {
                    bedTarget = kinInfo.OwnedBed;
                    sleepAction.SleepingInBed();
                    // The bed cannot be removed while in use; OnFinishedSleeping re-enables
                    // removal.
                    kinInfo.OwnedBed.GetComponent<ContextActions>().DisableAction(
                        ActionType.RemoveObject, "This bed is currently in use");
                }
                else
                {
                    // Without a bed, a temporary GroundBed target on a free ground spot is used
                    // and destroyed after sleeping.
                    GameObject instance = Instantiate(Engine.GenericCommandTargetPrefab);
                    instance.name = "GroundBed";
                    instance.transform.SetParent(gameObject.transform);
                    instance.transform.SetParent(this.transform);
                    instance.transform.position = FindPlaceToSleepOnGround(transform.position);
                    WorkPlace wp = instance.AddComponent<WorkPlace>();
                    wp.AddLocation(Coordinate.Zero);
                    bedTarget = instance;
                }
                Command sleep = new Command(sleepAction, bedTarget);
                sleep.Action.ActionFinishedEvent += OnFinishedSleeping;
                workQueue.AddWork(sleep);
                WaypointManager wpm = GetComponent<WaypointManager>();
                wpm.Clear();                
            }
        }

        private void OnFinishedSleeping(BaseAction a)
        {
            // Guarded so a repeat call after cleanup does nothing.
            if (sleepAction != null)
            {
                // Ground sleep destroys the temporary target; bed sleep re-enables removal of the
                // bed.
                if (!sleepAction.InBed)
                {
                    Destroy(bedTarget);
                }
                else if (kinInfo.OwnedBed != null)
                {
                    ContextActions ca = kinInfo.OwnedBed.GetComponent<ContextActions>();
                    if (ca != null)
                    {
                        ca.EnableAction(ActionType.RemoveObject);
                    }
                }
                Destroy(a);
                sleepAction = null;
            }            
        }

        private void TryAutoAllocateBed()
        {
            // Takes the first active bed in the order FindObjectsOfType returns, skipping
            // placement previews, selection children and beds any kin already owns; if none
            // qualifies, no bed is set.
            var beds = FindObjectsOfType<Bed>();
            foreach (Bed b in beds)
            {
                if (b.gameObject != null && b.gameObject.activeInHierarchy)
                {
                    if (b.gameObject.name != "PlacementObject" && b.gameObject.tag != "SelectionChild")
                    {
                        if (KinInfo.AllKin.Any(k => k.GetComponent<KinInfo>().OwnedBed == b.gameObject))
                        {
                            continue;
                        }
                        kinInfo.SetBed(b.gameObject);
                        break;
                    }
                }
            }
        }

        private bool AlreadySleeping()
        {
            foreach (Command c in workQueue.CommandWorkQueue)
            {
                // Commands without an action are skipped.
                if (c.Action != null)
                {
                    if (c.Action.ActionType == ActionType.Sleep)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private Vector3 FindPlaceToSleepOnGround(Vector3 currentLocation)
        {
            Pathfinder p = GetComponent<Pathfinder>();

            // Starts at the character's rounded block coordinate.
            Coordinate loc = currentLocation.VectorMidPointRound().ToCoordinate();
            Block b = Engine.TerrainEntity[loc];            
            Coordinate c = loc;
            
            int trys = 0;
            bool inStructure = Engine.BlockManager.OnCube(b, Engine.TerrainEntity[c + Directions.Down]);

            // A spot is accepted when its block sits on a cube below, is not a ladder, is pathable
            // from the start and has empty space within 2 blocks.
            while ( ( (! inStructure )                   
                    || Engine.BlockManager[b.ID].Name == "Ladder"                                                            
                    || ! Pathfinder.IsPathable(loc, c) 
                    || ! HelperMethods.IsEmptyAround(c, 2) )
                && trys < 1000)
            {                
                // Random offset from -10 to 10 on each axis, since Next(21) returns 0 to 20.
                c = loc + new Coordinate(-10 + HelperMethods.Random.Next(21), -10 + HelperMethods.Random.Next(21), -10 + HelperMethods.Random.Next(21));
                b = Engine.TerrainEntity[c];
                inStructure = Engine.BlockManager.OnCube(b, Engine.TerrainEntity[c + Directions.Down]);
                trys++;
            }
            // After 1000 tries the starting coordinate is used.
            if ( trys == 1000 )
            {
                c = loc;
            }
            return c.ToVector3();
        }


        [BRPC]
        internal void Die(bool loaded)
        {
            if (deathComplete && !loaded)
            {
                // Kin can flat-line. 
                return;
            }
            // The Status setter sends Dead to other peers.
            Status = HealthState.Dead;
            if ( ! loaded )
            {
                ChatController.Instance.DisplayMessage(MessageImportance.Critical, kinInfo.FullName + " has died!");
            }
            this.deathComplete = true;
            KinInfo info = GetComponent<KinInfo>();
            info.enabled = false;
            info.RemoveThoughts();
            CommandQueue queue = GetComponent<CommandQueue>();
            queue.RemoveAllWork();
            // A live death destroys all children; a loaded one removes only the RotationPoint
            // child.
            if (!loaded)
            {
                gameObject.DestroyChildren();
            }
            else
            {
                Destroy(transform.FindChildRecursive("RotationPoint", true).gameObject);
            }
            // Movement, pathing, animation, speech, this component and the queue are all disabled
            // so nothing runs on the body.
            GetComponent<WaypointManager>().enabled = false;
            GetComponent<Pathfinder>().enabled = false;
            GetComponent<ActionsTaken>().enabled = false;
            GetComponent<PathValidator>().enabled = false;
            GetComponent<Animator>().enabled = false;
            GetComponent<SignalMove>().enabled = false;
            GetComponent<SpeechManager>().enabled = false;
            enabled = false;
            queue.enabled = false;
            if (!loaded)
            {
                // Only the owner spawns the tombstone and forwards the death; peers receiving the
                // RPC run this with loaded false but skip this block.
                if (IsOwner)
                {
                    GameObject prefab = TombstonePrefabs[HelperMethods.Random.Next(TombstonePrefabs.Length)];
                    // Buffered network instantiate; the callback snaps the body to its block
                    // midpoint and parents the tombstone at local zero.
                    Networking.Instantiate(prefab, NetworkReceivers.AllBuffered, (SimpleNetworkedMonoBehavior s) => {
                        GameObject tombstone = s.gameObject;
                        tombstone.name = "Tombstone";
                        this.transform.position = this.transform.position.VectorMidPointRound();
                        tombstone.transform.SetParent(this.transform);
                        tombstone.transform.localPosition = Vector3.zero;
                    });
                    // Remote peers run Die(false); their deathComplete guard blocks any repeat.
                    RPC("Die", BeardedManStudios.Network.NetworkReceivers.Others, false);
                }
                // Runs on every peer that handles a live death.
                kinInfo.Remove();
            }
            
            
        }

        protected virtual void HandleActions()
        {
            ActionsTaken actionsTaken = GetComponent<ActionsTaken>();
            actionsTaken.ActionTakenEvent +=     action =>
            {
                // Actions reported while the game is paused cost nothing.
                if (Time.timeScale == 0)
                    return;
                float impactAmount = 0;
                // Unregistered actions leave impactAmount at 0; Build at 0.0008 with a modifier of
                // 1.5 costs 0.0012.
                actionImpactRegister.TryGetValue(action, out impactAmount);
                Fatigue -= impactAmount * diseaseController.ComputeFatigueModifier();
            };
            
        }

        public void AddFatigueActionImpact(string actionName, float impactValue)
        {
            actionImpactRegister.Add(actionName, impactValue);
        }

        internal void Kill(string reason)
        {
            BeginDying(reason);
        }

        /// <summary>
        /// Precedence: a non-Good status name, then Starving for Starving or DeathSoon, then Sick,
        /// then Good.
        /// </summary>
        public string GetOverallStatus()
        {
            if (healthStatus != HealthState.Good)
                return healthStatus.ToString();
            if (this.HungerState == HungerState.Starving
                || this.HungerState == HungerState.DeathSoon)
                return "Starving";
            if (diseaseController.IsSick)
                return "Sick";
            return "Good";
        }
    }
}
