/*
 * Drives one worker, the Performer, through carrying out a BaseAction on a target GameObject. The
 * worker's queue calls Perform each frame, and Perform first checks Performable, which caches the
 * Performer's WaypointManager, Pathfinder and ActionsTaken. Depending on the action it then either
 * claims and paths to a location around the target through CalculateTarget, or goes straight to
 * DoWork, which runs action.Perform at most once per PerformDelay. A command is either a master or
 * a child that finds its master by ID in Utility.Engine.WorkAllocator.Commands, and unassigning or
 * unrestricting a worker on a child also applies it to the master. Work locations come from a
 * WorkPlace component on the target, which is added if the target has none.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Commands.Actions;
using Assets.Code.Library;
using Assets.Code.Pathfinding;
using Newtonsoft.Json;
using UnityEngine;

#endregion

namespace Assets.Code.Commands
{
    /// <summary>
    /// Only members marked JsonProperty are written to JSON, so the cached master, the component
    /// caches, the timers and the notification object start empty after loading.
    /// </summary>
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class Command
    {
        /// <summary>
        /// Set once in Init; child commands store it as masterCommandID to find their master again.
        /// </summary>
        [SerializeField]
        [JsonProperty]
        private Guid id;
        [SerializeField]
        [JsonProperty]
        private bool isMaster;
        /// <summary>
        /// Only set on child commands; GetMasterCommand resolves it lazily.
        /// </summary>
        [SerializeField]
        [JsonProperty]
        private Guid masterCommandID;
        [SerializeField]
        [JsonProperty]
        private Utility.ObservableGameObjectCollection assignedWorkers = new Utility.ObservableGameObjectCollection();
        [JsonIgnore]
        public const string MaxWorkersPropertyName = "MaxWorkers";
        [SerializeField]
        [JsonProperty]
        [JsonConverter(typeof(Persistence.ComponentConverter))]
        private BaseAction action;
        /// <summary>
        /// World coordinate of the claimed spot, equal to the target's coordinate plus wpLocation;
        /// a mismatch with the Pathfinder's CurrentPathTarget triggers a new calculation.
        /// </summary>
        [SerializeField]
        [JsonProperty]
        private Coordinate actualTarget;
        /// <summary>
        /// Holds the return value of the last action.Perform call; SignalReset clears it.
        /// </summary>
        [SerializeField]
        [JsonProperty]
        private bool cannotPerformWork;
        /// <summary>
        /// Not set by any constructor, but Perform, SignalReset and CalculateTarget all dereference
        /// it, so it must be assigned first.
        /// </summary>
        [SerializeField]
        [JsonProperty]
        public GameObject Performer;
        /// <summary>
        /// True only after CalculateTarget found a pathable location; cleared when the worker stops
        /// away from actualTarget or on SignalReset.
        /// </summary>
        [SerializeField]
        [JsonProperty]
        private bool targetCalculated;
        [SerializeField]
        [JsonProperty]
        private GameObject targetObject;
        /// <summary>
        /// Offset from the target returned by WorkPlace.AssignWorker; ForceRejectWorkplace rejects
        /// this same offset.
        /// </summary>
        [SerializeField]
        [JsonProperty]
        private Coordinate wpLocation;
        [SerializeField]
        [JsonProperty]
        private float lastElapsed;
        /// <summary>
        /// Game-time seconds gathered since the last perform; DoWork compares it in milliseconds
        /// against action.PerformDelay.
        /// </summary>
        [SerializeField]
        [JsonProperty]
        private float performElapsed;
        private Command masterCommandCached;
        [SerializeField]
        [JsonProperty]
        private Utility.ObservableGameObjectCollection restrictedWorkers = new Utility.ObservableGameObjectCollection();
        [SerializeField]
        [JsonProperty]
        private int balancedLimit;
        private Utility.PropertyNotification propNotify = new Utility.PropertyNotification();
        /// <summary>
        /// Component caches for the current Performer, refreshed in Performable whenever the
        /// Performer changes.
        /// </summary>
        private WaypointManager wpmc;
        private Pathfinder pfc;
        private ActionsTaken actionComponent;
        /// <summary>
        /// Real-time clock state for the once-a-second recalculation used by anticipating actions.
        /// </summary>
        private float lastTime;
        private float anticipateTimer;

        /// <summary>
        /// A child reuses its master's Action rather than taking its own, and still gets a fresh ID
        /// in Init.
        /// </summary>
        public Command(Command masterCommand, GameObject target)
        {
            masterCommandID = masterCommand.ID;
            isMaster = false;
            action = masterCommand.Action;
            Init(target);
        }

        public Command(BaseAction action, GameObject target)
        {
            isMaster = true;
            this.action = action;

            Init(target);
        }


        private Command() { }

        public void SetBalancedLimit(int b)
        {
            balancedLimit = b;
        }

        public Guid ID 
        { 
            get { return id; } 
        }

        public BaseAction Action
        { 
            get { return action; } 
        }

        public GameObject TargetObject 
        { 
            get { return targetObject; } 
        }
        
        public bool CannotPerformWork 
        { 
            get { return cannotPerformWork; } 
        }

        /// <summary>
        /// A command without an action counts as finished.
        /// </summary>
        public bool Finished
        {
            get { return action == null || action.Finished; }
        }

        public bool RequiresTool
        {
            get { return action.IsToolRequired; }
        }

        /// <summary>
        /// For example, 2 assigned workers with MaxAssignableWorkers of 3 gives true.
        /// </summary>
        public bool HasFreeSlots
        {
            get { return assignedWorkers.Count < MaxWorkers; }
        }

        public Utility.ObservableGameObjectCollection AssignedWorkers
        {
            get { return assignedWorkers; }
        }

        public Utility.ObservableGameObjectCollection RestrictedWorkers
        {
            get { return restrictedWorkers; }
        }

        public int MaxWorkers
        {
            get { return Action.MaxAssignableWorkers; }
        }

        public Utility.PropertyNotification PropertyNotification
        {
            get { return propNotify; }
        }

        /// <summary>
        /// Null for masters, and also for children whose master is no longer in the allocator's
        /// list.
        /// </summary>
        public Command MasterCommand
        {
            get
            {
                return isMaster ? null : GetMasterCommand();
            }
        }

        public bool MoveToTarget
        {
            get { return Action.MoveToTarget; }
        }

        public bool AnticipateTarget
        {
            get { return Action.AnticipateTarget; }
        }

        /// <summary>
        /// Searches the allocator's commands linearly; a failed lookup leaves the cache null, so
        /// the next call searches again.
        /// </summary>
        private Command GetMasterCommand()
        {
            if (masterCommandCached == null)
            {
                masterCommandCached = Utility.Engine.WorkAllocator.Commands.FirstOrDefault(w => w.ID == masterCommandID);
            }
            return masterCommandCached;

        }

        private void Init(GameObject target)
        {
            id = Guid.NewGuid();
            targetObject = target;
        }

        /// <summary>
        /// Adds each worker once, skipping duplicates; unlike removal, this does not touch the
        /// master.
        /// </summary>
        public void AddRestrictedWorker(params GameObject[] gos)
        {
            {
                foreach (GameObject w in gos)
                {
                    if (!restrictedWorkers.Contains(w))
                    {
                        restrictedWorkers.Add(w);
                    }
                }
            }
        }

        /// <summary>
        /// The recursion stops at the master because its isMaster flag skips the propagation.
        /// </summary>
        public void RemoveRestrictedWorker(GameObject go)
        {
            if (restrictedWorkers.Contains(go))
            {
                restrictedWorkers.Remove(go);
            }
            if (!isMaster && MasterCommand != null)
            {
                MasterCommand.RemoveRestrictedWorker(go);
            }
        }

        /// <summary>
        /// No duplicate check, so adding the same worker twice counts against MaxWorkers twice.
        /// </summary>
        public void AssignWorker(GameObject workerGO)
        {
            assignedWorkers.Add(workerGO);
        }

        /// <summary>
        /// Removal is passed up to the master, so a worker leaving a child also leaves the master's
        /// list.
        /// </summary>
        public void UnassignWorker(GameObject workerGO)
        {
            assignedWorkers.Remove(workerGO);
            if (!isMaster && MasterCommand != null)
            {
                MasterCommand.UnassignWorker(workerGO);
            }

        }

        /// <summary>
        /// Clearing targetCalculated makes the next Perform run CalculateTarget again.
        /// </summary>
        public void SignalReset() //something went wrong, so wpc has to cleanup
        {
            targetCalculated = false;
            cannotPerformWork = false;
            var wpm = Performer.GetComponent<WaypointManager>();
            if (wpm != null)
            {
                wpm.Clear();    //clear waypoints because we are going to change the target
            }
        }

        /// <summary>
        /// Three modes: anticipating actions recalculate the target on a timer, MoveToTarget
        /// actions path there once and then work on arrival, and all others work in place.
        /// </summary>
        public void Perform() //called by the worker commandQueue, do you work this frame
        {
            if (!Performable())
            {
                // The workplace claim is kept while the worker is still walking an unfinished
                // waypoint route toward it, and released otherwise.
                if (!(MoveToTarget && wpmc != null && !wpmc.Complete && wpmc.TotalTargets > 0))
                {
                    UnassignWorkPlace();
                }
                return;
            }

            action.Prepare();


            // With frames 0.4 s apart, anticipateTimer reaches 1.2 on the third frame, which
            // forces a recalculation and resets it to zero.
            if (AnticipateTarget)
            {
                float elapsed = Time.realtimeSinceStartup - lastTime;
                // Guards against a negative step, so the timer never moves backwards.
                if (elapsed < 0) { elapsed = 0; }
                anticipateTimer += elapsed;
                lastTime = Time.realtimeSinceStartup;

                if (anticipateTimer >= 1f || !targetCalculated || pfc.CurrentPathTarget != actualTarget) //recalculate target every second, or if it hasn't been done or the path target changed
                {
                    anticipateTimer = 0f;
                    CalculateTarget();
                }
                else if (wpmc.Complete || action.Started)
                {
                    if ((action.Started && !action.MoveToTargetAfterStarted) || //if we have started, and not MoveToTargetAfterStarted then do work
                        (Performer.transform.position.VectorMidPointRound().ToCoordinate() == actualTarget ||       //or we are within rounding of the target
                        Performer.transform.position.ToCoordinate() == actualTarget))    //or actually at the target)
                    {
                        DoWork();
                    }
                    else
                    {
                        targetCalculated = false;
                    }
                }
            }
            else if (MoveToTarget)
            {
                // Once the action has started, the worker is only re-routed if
                // MoveToTargetAfterStarted is set.
                if (!action.Started || action.MoveToTargetAfterStarted)
                {
                    if (!targetCalculated || pfc.CurrentPathTarget != actualTarget)
                    {
                        CalculateTarget();
                        // Returns right after starting the path, so no work happens in the frame
                        // that sets the route.
                        return;
                    }
                }

                // Does nothing while a path is still being computed.
                if (!pfc.IsPathing)
                {
                    if (wpmc.Complete || action.Started)
                    {
                        if ((action.Started && !action.MoveToTargetAfterStarted) || //if we have started, and not MoveToTargetAfterStarted then do work
                            (Performer.transform.position.VectorMidPointRound().ToCoordinate() == actualTarget ||       //or we are within rounding of the target
                            Performer.transform.position.ToCoordinate() == actualTarget))    //or actually at the target
                        {
                            DoWork();
                        }
                        else
                        {
                            targetCalculated = false;
                        }
                    }
                }
            }
            else
            {
                // Actions that neither move nor anticipate work from wherever the Performer
                // stands.
                DoWork();
            }

        }

        /// <summary>
        /// Uses Time.time deltas, clamped so they are never negative. With a PerformDelay of 500
        /// and frames 0.2 s apart, the third frame gives 600 ≥ 500, performs, and resets the count.
        /// Because lastElapsed starts at zero, the first call adds the whole Time.time.
        /// </summary>
        private void DoWork()//generally work should be done at the waypoint target
        {
            performElapsed += Mathf.Clamp(Time.time - lastElapsed, 0f, float.MaxValue);
            lastElapsed = Time.time;

            actionComponent.AddAction(action.ActionAnimationName(), false); //always add animation if we have got to target
            if (performElapsed * 1000 >= action.PerformDelay)
            {
                actionComponent.AddAction(action.ActionAnimationName(), false);
                cannotPerformWork = action.Perform(this);
                // The delay is recalculated for this Performer after every perform, so the next
                // interval may differ.
                action.UpdatePerformDelay(Performer);
                performElapsed = 0f;

                if (action.Finished) //remove this command from workToDo
                {
                    UnassignWorkPlace();

                }
            }
        }

        /// <summary>
        /// Releases the Performer's claimed spot in the target's WorkPlace; does nothing once the
        /// target is gone.
        /// </summary>
        private void UnassignWorkPlace()
        {
            if (targetObject != null)
            {
                TargetWorkPlace.UnAssignWorker(Performer);
            }
        }

        private WorkPlace _targetWPC;
        /// <summary>
        /// Lazily finds the target's WorkPlace, adding one with standard locations if missing, and
        /// caches it.
        /// </summary>
        private WorkPlace TargetWorkPlace
        {
            get
            {
                if (_targetWPC == null && targetObject != null)
                {
                    _targetWPC = targetObject.GetComponent<WorkPlace>();
                    if (_targetWPC == null)
                    {
                        _targetWPC = targetObject.AddComponent<WorkPlace>();
                        _targetWPC.AddStandardLocations();
                    }
                }
                return _targetWPC;              
            }
        }

        
        /// <summary>
        /// Loops asking the WorkPlace for a location and testing whether it is pathable from the
        /// worker's rounded position. A reachable one starts the path; an unreachable one is
        /// rejected and the next is requested. The loop ends only on success or when AssignWorker
        /// reports no location.
        /// </summary>
        private void CalculateTarget()
        {
            // Leaves targetCalculated false while a path is in progress, so the calculation is
            // retried on a later frame.
            if (pfc.IsPathing)
            {
                return;
            }
            Coordinate workerLocation = Performer.transform.position.VectorMidPointRound().ToCoordinate();
            var targetFound = false;

            // Once every location has been rejected, all are reset so this attempt can try them
            // again.
            if (TargetWorkPlace.AllRejected)
            {
                TargetWorkPlace.ResetLocations();
            }

            // Mine and Till actions never use the location above the target.
            if (action.ActionType == ActionType.Mine || action.ActionType == ActionType.Till)
            {
                TargetWorkPlace.DisableLocation(Coordinate.Up);
            }

            while (!targetFound)
            {
                //LOGIC: if target is occupied, then find a free WP, if nothing is free, then scan all wps
                var inLocation = TargetWorkPlace.AssignWorker(Performer, out wpLocation);

                if (inLocation)
                {
                    var wpTarget = targetObject.transform.position.ToCoordinate() + wpLocation;

                    var worked = Pathfinder.IsPathable(workerLocation, wpTarget);

                    if (worked) 
                    {
                        pfc.PathTo(wpTarget, false);
                        actualTarget = wpTarget;
                        targetFound = true;
                    }
                    else
                    {
                        // Rejected for this Performer, so the next AssignWorker call offers a
                        // different location.
                        TargetWorkPlace.RejectLocation(wpLocation, Performer);
                    }
                }
                else
                {
                    // The command is dropped from the queue only when neither it nor its master
                    // restricts workers; the event fires in either case.
                    if (restrictedWorkers.Count == 0)
                    {
                        if (isMaster || MasterCommand == null || MasterCommand.restrictedWorkers.Count == 0)
                        {
                            var wq = Performer.GetComponent<CommandQueue>();
                            wq.RemoveWork(this, true); //cant get to target so remove
                        }
                    }
                    OnCantGetToWork(targetObject);                    
                    break;
                }
            }

            // Facing and the calculated flag are set only after a reachable location was found.
            if (targetFound)
            {
                if (Action.FaceTarget)
                {
                    Performer.GetComponent<CharacterSteering>().FaceTargetWhenComplete(targetObject);
                }
                targetCalculated = true;
            }
        }
        

        /// <summary>
        /// Returns false when the target is gone, after releasing the spot and cancelling the
        /// action. It also returns false while the worker is still walking a route, except for
        /// Sleep actions, or when the Performer lacks a Pathfinder or ActionsTaken.
        /// </summary>
        private bool Performable()
        {
            bool isPerformable = true;
            if (targetObject == null)
            {
                UnassignWorkPlace();
                Cancel();
                isPerformable = false;
            }
            else
            {
                // Re-fetched whenever the Performer changes, so another worker's components are
                // never used.
                if (wpmc == null || wpmc.gameObject != Performer)
                {
                    wpmc = Performer.GetComponent<WaypointManager>();
                }
                if (MoveToTarget && wpmc != null && !wpmc.Complete && wpmc.TotalTargets > 0 && action.ActionType != ActionType.Sleep)
                {
                    isPerformable = false;
                }
                else
                {
                    if (pfc == null || pfc.gameObject != Performer)
                    {
                        pfc = Performer.GetComponent<Pathfinder>();
                    }
                    if (actionComponent == null || actionComponent.gameObject != Performer)
                    {
                        actionComponent = Performer.GetComponent<ActionsTaken>();
                    }
                    if (pfc == null || actionComponent == null)
                    {
                        isPerformable = false;
                    }
                }
            }
            return isPerformable;
        }

        /// <summary>
        /// Raised by CalculateTarget when no location around the target can be assigned.
        /// </summary>
        public event Action<GameObject> CantGetToWorkEvent;
        private void OnCantGetToWork(GameObject target)
        {
            if (CantGetToWorkEvent != null)
            {
                CantGetToWorkEvent(target);
            }
        }

        /// <summary>
        /// Rejects the current location without naming a worker, then resets, so the next Perform
        /// picks a different location.
        /// </summary>
        public void ForceRejectWorkplace()
        {
            if (targetObject != null)
            {
                TargetWorkPlace.RejectLocation(wpLocation, null);
            }
            SignalReset();
        }

        /// <summary>
        /// Passes the cancel to the action; the command itself keeps its workers and target.
        /// </summary>
        public void Cancel()
        {
            action.CancelAction();
        }
    }
}
