using Assets.Code.Attributes;
using Assets.Code.Commands.Actions;
using Assets.Code.Commands.Skills;
using Assets.Code.Energy;
using Assets.Code.Library;
using Assets.Code.Pathfinding;
using Assets.Code.Utility;
using Assets.Code.World;
using Assets.Code.Zones;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;

namespace Assets.Code.Commands
{
    public class WorkAllocator : MonoBehaviour
    {
        public const string ENTIRE_LIST_PROPERTY_NAME = "EntireList";

        [SerializeField]
        private ObservableCommandCollection commands = new ObservableCommandCollection();
        private PropertyNotification propNotify = new PropertyNotification();
        private ObservableCommandCollection liveCommands;     //the collection the game listens to; a load sets the saved commands in one of their own

        private bool _workLoopActive = false;      //is the work loop running?
        private float _time = 0f;
        private Queue<Command> _toRemove = new Queue<Command>();

        private readonly Coordinate[] _nOneToOne = new CubicIterator(-Coordinate.One, Coordinate.One).ToArray();

        private CommandDistanceComparer _distanceComparer = new CommandDistanceComparer();

        [JsonIgnore, SerializeField]
        private float _allocationDelay = .1f;                  //delay between kin allocation wloop iterations
        [JsonIgnore, SerializeField]
        private int _commandsPerAllocation = 1;

        [SerializeField]
        private int currentKin;
        private KinInfo[] allKin;
        
        private const float MAINTENANCE_DELAY = 10f;

        public ObservableCommandCollection Commands => commands;

        private void Awake()
        {
            // Captured before any load can overwrite the serialized field, so OnDeserialized can
            // find the collection that listeners are attached to.
            liveCommands = commands;
            commands.CollectionChanged += () =>
            {
                propNotify.NotifyPropertyChanged(ENTIRE_LIST_PROPERTY_NAME);
            };
        }

        //a load sets the saved commands in a collection of their own: offer those whose work is still there again through
        //the one the game listens to
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Deserialization replaced the field with a collection of its own, so keep it as the
            // source and put the live collection back. Anything outside the live collection gets
            // no handlers and no listeners.
            ObservableCommandCollection saved = commands;
            commands = liveCommands;
            foreach (Command command in saved)
            {
                if (command.Action != null && command.TargetObject != null)
                {
                    // AddCommand reattaches the worker and property handlers. Commands with no
                    // action or target are dropped here, and its Contains check skips any command
                    // that is already live.
                    AddCommand(command);
                }
            }
        }

        private void Start()
        {
            if (!_workLoopActive)
            {
                // OnEnable runs before Start, and the coroutine sets the flag before its first
                // yield, so this check stops a second loop on first activation.
                StartCoroutine(KinWorkLoop());
            }
        }

        private void OnEnable()
        {
            if(!_workLoopActive)
            {
                StartCoroutine(KinWorkLoop());
            }
        }

        private void OnDisable()
        {
            _workLoopActive = false;
        }

        // Create a copy of the command for a kin and notify that the list changed
        private Command TakeCommand(Command command)
        {
            // The kin works on this copy; the original stays in the list so further workers can
            // still be assigned to it.
            Command newWork = new Command(command, command.TargetObject);
            propNotify.NotifyPropertyChanged(ENTIRE_LIST_PROPERTY_NAME);
            return newWork;
        }

        //used when a work list is added to this controller
        public void AddCommand(Command command)
        {
            if (!commands.Contains(command))
            {
                commands.Add(command);

                command.AssignedWorkers.CollectionChanged += () =>
                {
                    propNotify.NotifyPropertyChanged(ENTIRE_LIST_PROPERTY_NAME);
                };

                command.RestrictedWorkers.CollectionChanged += () => propNotify.NotifyPropertyChanged(ENTIRE_LIST_PROPERTY_NAME);

                command.PropertyNotification.OnPropertyChanged += (propertyName) =>
                {
                    if (propertyName == nameof(Command.MaxWorkers))
                    {
                        propNotify.NotifyPropertyChanged(ENTIRE_LIST_PROPERTY_NAME);
                    }
                };
            }
        }

        /// <summary>
        /// Remove a command
        /// </summary>
        /// <param name="command"></param>
        /// <param name="alsoCancelAction">Cancel the action associated with this command. Default true.</param>
        /// <param name="alsoRemoveMaster">If this command is a master command, also turn off the bottom nib for the beginning command and 
        /// let the player create a new command if they chose to. Defaults true.</param>
        public void RemoveCommand(Command command, bool alsoCancelAction = true, bool alsoRemoveMaster = true)
        {
            //use a copy since the remove below alters the wl
            List<GameObject> workers = command.AssignedWorkers.ToList();

            workers.ForEach((w) =>
            {
                if (w != null)
                {
                    //remove the work list from the assigned kin
                    CommandQueue queue = w.GetComponent<CommandQueue>();
                    if (queue != null)
                    {
                        queue.RemoveWork(command, true);
                    }
                }
            });

            if (alsoCancelAction && command.Action != null)
            {
                command.Action.CancelAction();
            }

            if (alsoRemoveMaster && command.MasterCommand != null)
            {
                // The master command is dropped together with this one.
                commands.Remove(command.MasterCommand);
            }

            commands.Remove(command);
        }

        private void Update()
        {
            _time += Time.deltaTime;

            //quick check for finished or cancelled work lists
            if (_time > MAINTENANCE_DELAY)
            {
                _time = 0f;
                for (var i = 0; i < commands.Count; i++)
                {
                    if (commands[i] != null)
                    {
                        // The Unity == overload also treats a destroyed action object as null.
                        if (commands[i].Action == null || commands[i].Action.Finished || commands[i].Action.gameObject == null)
                        {
                            // Queued and removed after the loop, because removing inside the
                            // indexed loop would skip the next entry. Only the list entry goes;
                            // queues and actions are left alone.
                            _toRemove.Enqueue(commands[i]);
                        }
                        else
                        {
                            DoMaintenance(commands[i]);
                        }
                    }
                }

                while (_toRemove.Count > 0)
                {
                    Command command = _toRemove.Dequeue();
                    commands.Remove(command);
                }
            }
        }

        private IEnumerator KinWorkLoop()
        {
            _workLoopActive = true;
            // Created once, so a change to _allocationDelay only takes effect when the loop is
            // started again.
            WaitForSeconds waiter = new WaitForSeconds(_allocationDelay);
            // Disabling the component does not stop this coroutine; it ends once the next pass
            // sees enabled is false.
            while (enabled)
            {
                if (KinInfo.AllKin.Count != 0 && commands.Count > 0)
                {
                    // Waits for the whole allocation pass, including its per-command yields,
                    // before the delay starts.
                    yield return StartCoroutine(KinGetWork());
                }
                yield return waiter;
            }
            _workLoopActive = false;
        }

        private IEnumerator KinGetWork()
        {
            // The cache is rebuilt only when the kin count changes.
            if (allKin == null || allKin.Length != KinInfo.AllKinInfo.Count)
            {
                allKin = KinInfo.AllKinInfo.ToArray();
            }

            // Wraps the round robin; the serialized index can be past the end after kin are
            // removed.
            if (currentKin >= allKin.Length)
            {
                currentKin = 0;
            }

            int count = 0;
            KinInfo kin = allKin[currentKin];
            // Only kin with no queued work and a finished waypoint path are offered commands, one
            // kin per pass.
            if (!kin.CommandQueue.HasWork && kin.WaypointManager.Complete)
            {
                Coordinate wPos = kin.transform.position.VectorMidPointRound().ToCoordinate();

                _distanceComparer.Origin = kin.transform.position;
                // Sorts nearest first for this kin, so the first reachable match is the closest.
                commands.Sort(_distanceComparer);

                int commandCount = 0;
                for (int i = 0; i < commands.Count; i++)
                {
                    // The loop yields between commands, and Update or RemoveCommand can change the
                    // list meanwhile, so Count is read again on every step.
                    if(commands.Count == 0)
                    {
                        break;
                    }

                    Command command = commands[i];
                    if (command.TargetObject == null || command.Action == null)
                    {
                        continue;
                    }

                    if (command.RestrictedWorkers.Count > 0 && !command.RestrictedWorkers.Contains(kin.gameObject))
                    {
                        continue;
                    }

                    // && short-circuits, so the skill, tool and allocation checks in IsWorkable
                    // run only for open, unfinished commands whose prerequisites hold.
                    bool workable = command.HasFreeSlots && !command.Finished && ArePrequisitesComplete(command) && IsWorkable(kin, command);
                    if (workable)
                    {
                        if (!command.Action.Initialized)
                        {
                            command.Action.Init();
                        }

                        bool worldWork = false;

                        Coordinate workSpotCoord = command.TargetObject.transform.position.ToCoordinate();

                        WorkPlace workplace = command.TargetObject.GetComponent<WorkPlace>();
                        if (workplace != null)
                        {
                            if (workplace.Empty)
                            {
                                // A workplace with no locations builds them. One with all
                                // locations taken or rejected resets them so earlier rejections
                                // are tried again.
                                workplace.CreateWorkplaces();
                            }
                            else if (!workplace.IsPlaceAvailable)
                            {
                                workplace.ResetLocations();
                            }

                            // Caps the attempts at 32, because AssignWorker can keep failing while
                            // places still report as available.
                            int maxLoops = 0;
                            while (workplace.IsPlaceAvailable)
                            {
                                if (workplace.AssignWorker(kin.gameObject, out Coordinate position))
                                {
                                    Coordinate adjWorkSpot = workSpotCoord + position;
                                    if (Pathfinder.IsPathable(wPos, adjWorkSpot))
                                    {
                                        worldWork = true;
                                        break;
                                    }
                                    // Marks the location so the next AssignWorker call offers a
                                    // different one.
                                    workplace.RejectLocation(position, kin.gameObject);
                                }
                                ++maxLoops;
                                if (maxLoops >= 32)
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            worldWork = Pathfinder.IsPathable(wPos, workSpotCoord);
                            if (!worldWork)
                            {
                                // The target cell is not pathable, so try each neighbouring offset
                                // from -One to One, skipping the zero offset that was already
                                // tested.
                                foreach (Coordinate convCoord in _nOneToOne)
                                {
                                    if (convCoord == Coordinate.Zero)
                                    {
                                        continue;
                                    }

                                    worldWork = Pathfinder.IsPathable(wPos, workSpotCoord + convCoord);
                                    if (worldWork)
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                        if (worldWork)
                        {
                            AssignWorker(command, kin);
                            break;
                        }
                        else
                        {
                            // After 25 workable but unreachable commands, this kin gives up for
                            // the current pass.
                            ++count;
                            if (count == 25)
                            {
                                break;
                            }
                        }
                    }

                    // Yields after every _commandsPerAllocation checked commands (one by default)
                    // to spread the work across frames. Commands skipped by continue are not
                    // counted.
                    ++commandCount;
                    if (commandCount >= _commandsPerAllocation)
                    {
                        commandCount = 0;
                        yield return null;
                    }
                }
            }
            // The index advances even when the kin was busy, so every kin gets a turn.
            ++currentKin;
        }

        private void DoMaintenance(Command command)
        {
            if (command == null || command.Action == null || command.Action.gameObject == null || command.TargetObject == null)
            {
                return;
            }

            //remove dead or otherwise non-functional kin
            List<GameObject> removeWorkers = new List<GameObject>();

            // Collected first, because UnassignWorker changes AssignedWorkers while it is being
            // enumerated.
            foreach (GameObject worker in command.AssignedWorkers)
            {
                CommandQueue queue = worker != null ? worker.GetComponent<CommandQueue>() : null;

                if (queue == null || !queue.HasCommand(command))
                {
                    removeWorkers.Add(worker);
                }
            }

            foreach (var w in removeWorkers)
            {
                command.UnassignWorker(w);
            }
        }

        private bool IsWorkable(KinInfo kin, Command command)
        {
            bool workable = false;

            //if the kin can do it, assign it
            if (HasSkill(kin, command.Action.SkillRequirement))
            {
                if (!command.Action.IsToolRequired || ToolAvailable(kin, command.Action.ToolRequirements))
                {
                    //if they've been allocated to do this specific action then allow them to do it
                    bool allowedAction = kin.IsAllocatedTo(command.Action.ActionType);

                    //dead kin cannot work
                    if (allowedAction && kin.Health.Status != HealthState.Dead && kin.Health.Status != HealthState.Dying)
                    {
                        //When they're sleeping they can't do things.
                        if (kin.CommandQueue.CommandWorkQueue.All(c => c.Action != null && c.Action.ActionType != ActionType.Sleep))
                        {
                            //Chopping and herding requires the kin to be free and not busy with anything.
                            if ((command.Action.ActionType == ActionType.Chop 
                                    || command.Action.ActionType == ActionType.Herd) 
                                        && kin.CommandQueue.HasWork)
                            {
                                //No-op
                                //They will undertake this only if they have nothing better to do
                            }
                            //If the kin is chopping they will always try to pick up work which they can complete more quickly.
                            else if(command.Action.ActionType != ActionType.Chop 
                                    && kin.CommandQueue.HasActionType(ActionType.Chop))
                            {
                                //No-op
                                //Basically we let kin finish what they're doing, then chop
                            }
                            //If the kin is herding they will always try to complete any work available to them
                            else if(command.Action.ActionType != ActionType.Herd 
                                    && kin.CommandQueue.HasActionType(ActionType.Herd))
                            {
                                //No-op
                            }
                            else if (command.Action.ActionType == ActionType.Mine 
                                && QuarryZoneManager.AllQuarries.Any(q => q.IsAssigned(kin.gameObject)) 
                                && QuarryZoneManager.AllQuarries.All(q => !q.IsManaging(command)))
                            {
                                //No-op
                                //A Quarry manager will manage this for us.
                            }
                            else
                            {
                                workable = true;
                            }
                        }
                    }
                }
            }

            if (workable)
            {
                // During imminent starvation, only commands that event accepts stay workable.
                if (EventManager.Instance.IsEventActive<StarvationImminentEvent>())
                {
                    workable = StarvationImminentEvent.ValidDuringStarvation(command);
                }
            }

            return workable;
        }

        private bool ToolAvailable(KinInfo kin, ResourceRequirement[] tools)
        {
            bool result = kin.ToolBurden.HasAnyResource(tools);
            return result;
        }

        // assign this command to the kin and take any items the kin needs
        private void AssignWorker(Command command,
            KinInfo kin)
        {
            //create a new work list for kin, set the clone to kin. KIN WORK LIST uses a reference to the original list so we don't overwrite
            //the orignal as any modifications will carry over when the clone does all the work
            Command work = TakeCommand(command);
            kin.CommandQueue.AddWork(work);
            command.AssignWorker(kin.gameObject);

            // Resources are taken from the global inventory on every assignment, once per worker.
            TakeItems(command);
        }

        private static void TakeItems(Command command)
        {
            Engine.GlobalInventory.TakeItems(
            command
                .Action
                .Resources);
        }

        private bool ArePrequisitesComplete(Command command)
        {
            if (command.TargetObject == null)
            {
                return false;
            }

            bool completed = true;

            if (command.Action.ActionType == ActionType.Plant)
            {
                // Planting needs the block directly below the target to be named Tilled Dirt.
                if (Engine.BlockManager[Engine.TerrainEntity[command.TargetObject.transform.position.ToCoordinate() + Coordinate.Down].ID].Name != "Tilled Dirt")
                {
                    completed = false;
                }
            }
            else if (command.Action.ActionType == ActionType.CraftItem || command.Action.ActionType == ActionType.Operate)
            {
                EnergyConsumer consumer = command.TargetObject.GetComponent<EnergyConsumer>();

                // A target with no EnergyConsumer passes; one with a consumer must be powered.
                if (consumer != null && !consumer.IsPowered)
                {
                    completed = false;
                }
            }

            return completed;
        }

        private static bool HasSkill(KinInfo kin, Skill skillRequirement)
        {
            //People WITHOUT Skills will always be able to meet the requirement so we just return True here.
            if (skillRequirement == null || skillRequirement.SkillName == SkillName.None)
            {
                // An absent requirement, or SkillName.None, is met by every kin.
                return true;

            }

            //Otherwise we determine whether the person has the minimum required skill level
            bool hasSkill = kin.Skills.Skills.Any(gs => gs.SkillName == skillRequirement.SkillName && gs.Rating >= skillRequirement.Rating);

            return hasSkill;
        }

        /// <summary>
        /// Removes and action and all the commands which use the action.
        /// </summary>
        /// <param name="action"></param>
        public void RemoveAction(BaseAction action)
        {
            List<Command> remove = new List<Command>();
            foreach (Command command in commands)
            {
                if (command != null && command.Action != null && command.Action == action)
                {
                    remove.Add(command);
                }
            }

            // Removed from a separate list, because RemoveCommand changes commands while it runs.
            foreach(Command r in remove)
            {
                RemoveCommand(r, true, true);
            }
        }

        /// <summary>
        /// Does this action have any commands?
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        public bool HasAction(BaseAction action)
        {
            foreach(Command command in commands)
            {
                if(command != null && command.Action != null && command.Action == action)
                {
                    return true;
                }
            }
            return false;
        }

        private class CommandDistanceComparer : IComparer<Command>
        {
            public Vector3 Origin;

            public int Compare(Command x, Command y)
            {
                if (x.TargetObject == null)
                {
                    // Commands without a target sort before all others, and two such commands
                    // compare equal.
                    return y.TargetObject == null ? 0 : -1;
                }

                if (y.TargetObject == null)
                {
                    return 1;
                }

                // Squared distances give the same order as real distances without a square root.
                float dist1 = (x.TargetObject.transform.position - Origin).sqrMagnitude;
                float dist2 = (y.TargetObject.transform.position - Origin).sqrMagnitude;

                if (dist1 > dist2)
                {
                    return 1;
                }
                if (dist1 < dist2)
                {
                    return -1;
                }

                return 0;
            }
        }
    }
}
