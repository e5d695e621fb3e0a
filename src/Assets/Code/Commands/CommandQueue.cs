/*
 * Runs a per-object work loop that takes command sets from a priority queue, performs them one
 * step at a time, and falls back to idle behaviour when nothing is queued. A coroutine started
 * from Start or OnEnable ticks every workDelay seconds. Each tick it drops broken entries,
 * activates the next set, checks tool and allocation eligibility, calls Perform on the current
 * set, and then finishes, abandons or keeps that set according to its state. The set being worked
 * on is held in currentCommandSet apart from the queue, so every query and removal checks both
 * places. Tools are shown on a left-arm slot through RPCs, with one pooled instance per tool ID.
 * For JSON the queue is flattened into an array before saving and rebuilt from it after loading.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Assets.Code.Attributes;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Commands.Tools;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Persistence;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using Assets.Code.Utility.PriorityQueue;
using BeardedManStudios.Network;
using Newtonsoft.Json;
using UnityEngine;
using Command = Assets.Code.Commands.Command;

namespace Assets.Code.Commands
{
	public class CommandQueue : SimpleNetworkedMonoBehavior
	{
		/// <summary>
		/// Upper bound of the random part of workDelay: Start sets the delay to 0.001 plus up to
		/// this value, so each queue ticks somewhere between 0.001 and about 0.201 seconds apart.
		/// </summary>
		private const float RandomizedWorkDelayMax = 0.2f;

		/// <summary>
		/// Seconds between loop ticks, and also the amount added to idleElapsed on each idle tick;
		/// while it is 0, OnEnable does not start the loop.
		/// </summary>
		[SerializeField]
		private float workDelay = 0;

		[SerializeField] private CommandSet currentCommandSet;
		/// <summary>
		/// SpawnTool returns early when asked for this ID; DestroyTool and DisableTool reset it to
		/// 0.
		/// </summary>
		private ushort lastTool;
		/// <summary>
		/// Performing is set just before each Perform call and Idle when the idle timeout elapses;
		/// Idling is the starting value.
		/// </summary>
		public enum WorkState
		{
			Idling,
			Performing,
			Idle
		}
		[SerializeField]
		private WorkState workState = WorkState.Idling;
		/// <summary>
		/// Seconds of accumulated idle time, compared by Idle against the timeout; finishing or
		/// abandoning work sets it to 20 so the next idle tick can reach a timeout of up to 20
		/// seconds at once.
		/// </summary>
		[SerializeField]
		private float idleElapsed = 0f;

		private Burden toolBelt;
		private KinInfo kinInfo;
		private ActionsTaken actionsTaken;
		private Health health;

		/// <summary>
		/// Pending sets ordered by the integer value of their action priority; a set is dequeued
		/// from here when it becomes currentCommandSet.
		/// </summary>
		[JsonIgnore]
		[SerializeField]
        private CommandPriorityQueue commandSets = new CommandPriorityQueue();

		/// <summary>
		/// Serializing takes too long as a standard queue of queue of queue. Must convert things before the game starts to big arrays and back
		/// </summary>
		[JsonProperty]
		private CommandSet[] seralizedSets;

		/// <summary>
		/// Flag to help prevent OnEnable() from spawning the work processing coroutine multiple times
		/// </summary>
		private bool processing = false;
		/// <summary>
		/// Found lazily by SpawnTool and used as the parent of every pooled tool instance.
		/// </summary>
		private GameObject _leftArmToolSlot;
		/// <summary>
		/// One instance per tool ID, deactivated between uses; an entry whose object was destroyed
		/// compares equal to null and is recreated by SpawnToolFromPool.
		/// </summary>
		private readonly Dictionary<ushort, GameObject> _toolPool = new Dictionary<ushort, GameObject>();

		/// <summary>
		/// Provides a shallow copy of all commands in the queue
		/// </summary>
		[JsonIgnore]
		public IEnumerable<Command> CommandWorkQueue
		{
			// Queued main commands that are finished or cannot perform work are skipped, while the
			// current set's main command is appended last after only null checks.
			get
			{
				List<Command> work = new List<Command>();
				if (commandSets != null)
				{
					foreach (CommandSet cs in commandSets)
					{
						if (cs != null && cs.MainCommand != null
							&& cs.MainCommand.Action != null
							&& !cs.MainCommand.Finished
							&& !cs.MainCommand.CannotPerformWork)
						{
							work.Add(cs.MainCommand);
						}
					}
				}
				if (currentCommandSet != null && currentCommandSet.MainCommand != null && currentCommandSet.MainCommand.Action != null)
				{
					work.Add(currentCommandSet.MainCommand);
				}
				return work;
			}
		}

		[JsonIgnore]
		public bool Idle
		{
			// The timeout is 2 seconds without KinInfo; for example, with workDelay 0.1 about
			// twenty idle ticks reach it.
			get { return idleElapsed >= (kinInfo == null ? 2f : kinInfo.IdleTimeoutSeconds); }
		}

		[JsonIgnore]
		public int NumberOfWorkQueued
		{
			// The current command counts as one unless finished; every queued set counts whatever
			// its state.
			get { return (CurrentCommand != null && !CurrentCommand.Finished ? 1 : 0) + commandSets.Count; }
		}

		[JsonIgnore]
		public bool HasWork
		{
			// Equivalent to NumberOfWorkQueued being greater than zero.
			get { return (CurrentCommand != null && ! CurrentCommand.Finished ? 1 : 0) + commandSets.Count > 0; }
		}

		/// <summary>
		/// Returns null if there was no command
		/// </summary>
		[JsonIgnore]
		public Command CurrentCommand
		{
			get
			{
				// This is the set's current step, not its main command; it stays null until a
				// second Perform call moves the set past Init.
				if (currentCommandSet == null || currentCommandSet.CurrentCommand == null || currentCommandSet.CurrentCommand.Action == null)
				{
					return null;
				}

				return currentCommandSet.CurrentCommand;
			}
		}

		[JsonIgnore]
		public WorkState State
		{
			get { return workState; }
		}

		[OnSerializing]
		public void OnBeforeSerialize(StreamingContext context)
		{
			// Copies the queued sets into the array that JSON writes in place of the priority
			// queue.
			seralizedSets = commandSets.ToArray();
		}

		[OnLateDeserialized]
		public void OnLateDeserialize(StreamingContext context)
		{
			// Runs before the early return, so kin drop any displayed tool on load even when no
			// sets were saved.
			if (gameObject.CompareTag("Kin")) DetachTool();

			if (seralizedSets == null) return;

			if (commandSets == null)
			{
				commandSets = new CommandPriorityQueue();
			}

			foreach (CommandSet cs in seralizedSets)
			{
				// Sets whose main command or action did not survive loading are dropped rather
				// than re-queued.
				if (cs == null || cs.MainCommand == null || cs.MainCommand.Action == null)
				{
					continue;
				}

				commandSets.Enqueue(cs, (int)cs.Priority);
			}
		}

		void Start()
		{
			// Gives each queue its own delay between 0.001 and 0.201 seconds; the delay is never 0
			// after this, which OnEnable needs before it starts the loop.
			workDelay = 0.001f + (float)HelperMethods.Random.NextDouble() * RandomizedWorkDelayMax;

			if (gameObject.CompareTag("Kin"))
			{
				kinInfo = GetComponentInChildren<KinInfo>(true);
				toolBelt = gameObject.FindChild("Tool", true).GetComponentInChildren<Burden>(true);
				health = GetComponentInChildren<Health>(true);

				// A kin without Health is disabled, and OnEnable also refuses to start the loop
				// for it.
				if (health == null) enabled = false;
			}

			actionsTaken = GetComponentInChildren<ActionsTaken>(true);
			// If OnEnable ran before Start with a zero delay, it started nothing; this call starts
			// the loop now that the delay is set.
			if (!processing) OnEnable(); 
		}

		void OnEnable()
		{
			// Each call starts a new coroutine; Start guards its own call with the processing flag
			// set by ProcessWork.
			if (workDelay != 0 && (! gameObject.CompareTag("Kin") || health != null)) StartCoroutine(ProcessWork());
		}

		/// <summary>
		/// Unassigns this worker from every queued set and from the current set unless its action
		/// is Die, Sleep or Eat, then empties the queue; an essential current set stays in
		/// currentCommandSet.
		/// </summary>
		public void RemoveAllWork()
		{
			foreach (CommandSet cs in commandSets)
			{
				RemoveWork(cs);
			}

			if (currentCommandSet != null && currentCommandSet.MainCommand != null && currentCommandSet.MainCommand.Action != null

				//Don't remove essential work
				&& !currentCommandSet.MainCommand.Action.ActionType.In(ActionType.Die, ActionType.Sleep, ActionType.Eat))
			{
				RemoveWork(currentCommandSet);
			}

			commandSets.Clear();
		}

		public void AddWork(Command command)
		{
			// The command and its Action must be non-null because the action's priority becomes
			// the queue key.
			CommandSet cs = new CommandSet(command, gameObject, this);
			commandSets.Enqueue(cs, (int) command.Action.Priority);
		}

		/// <summary>
		/// Loops forever with one pass per workDelay, doing nothing until the scene reports ready.
		/// Each pass clears a broken current set, purges broken sets from the queue front, picks
		/// and validates work, performs one step, and handles idle time when the queue is empty.
		/// </summary>
		private IEnumerator ProcessWork()
		{
			processing = true;
			while (true)
			{
				/* Don't just do work until everything is loaded :) */
				if (Assets.Code.Game.GameManager.SceneReady)
				{
					if (currentCommandSet != null)
					{
						//Check if the current job has become void, if so, remove it so there's no bugs
						if (currentCommandSet.MainCommand == null || currentCommandSet.MainCommand.Action == null)
						{
							currentCommandSet = null;
						}
					}

					CleanQueue();
					
					if (commandSets.Count > 0 || currentCommandSet != null)
					{
						//Check for valid work to perform
						if (currentCommandSet == null)
						{
							//Get valid command set
							ActivateNextWork();
						}

						// A set needing a tool the tool belt lacks, or one whose action type the
						// kin is not allocated to, is given up; ActivateNextWork unassigns it and
						// takes the next set, which is checked on the following tick.
						if ((currentCommandSet.MainCommand.RequiresTool && !HasTool(currentCommandSet.MainCommand.Action.ToolRequirements))
							|| (kinInfo != null && !kinInfo.IsAllocatedTo(currentCommandSet.MainCommand.Action.ActionType)))
						{
							ActivateNextWork();
						}
						else
						{
							//Perform the work
							workState = WorkState.Performing;
							currentCommandSet.Perform();

							//Handle completed processes appropriately
							if (currentCommandSet != null)
							{
								if (currentCommandSet.State == CommandSet.ExecuteState.Finished)
								{
									// Cleanup cancels and destroys the set's stored sub-commands;
									// the main command is already finished.
									ProcessComplete(currentCommandSet);
									currentCommandSet = null;
									idleElapsed = 20;
								}
								else if (currentCommandSet.State == CommandSet.ExecuteState.Impossible)
								{
									// RemoveWork reads MainCommand.Action, so it is only called
									// while both still exist.
									if (currentCommandSet.MainCommand != null && currentCommandSet.MainCommand.Action != null)
									{
										RemoveWork(currentCommandSet);
									}

									//Imposible move
									DetachTool();
									currentCommandSet = null;
									idleElapsed = 20;
								}
							}
						}
					}

					//Perform idle operations if we don't have work
					if (commandSets.Count == 0)
					{
						// A finished current set is only cleaned up here, once nothing else is
						// queued.
						if (currentCommandSet != null && currentCommandSet.MainCommand.Finished)
						{
							currentCommandSet.Cleanup();
							currentCommandSet = null;
						}

						if (currentCommandSet == null)
						{
							// Idle time grows by the nominal delay rather than measured time.
							idleElapsed += workDelay;
							if (Idle)
							{
								// Resetting means OnIdle fires once per timeout period rather than
								// on every idle tick.
								idleElapsed = 0f;
								workState = WorkState.Idle;
								OnIdle();
							}
						}
					}
				}
				yield return new WaitForSeconds(workDelay);
			}
		}

		/// <summary>
		/// Unassigns the current set unless it has finished, then dequeues the next one; the loop
		/// retries while it got null and more sets remain. The chosen set's main command is then
		/// taken over by this object and reset.
		/// </summary>
		private void ActivateNextWork()
		{
			do
			{
				if (currentCommandSet != null
					&& currentCommandSet.State != CommandSet.ExecuteState.Finished)
				{
					RemoveWork(currentCommandSet);
				}

				if (commandSets.Count > 0)
				{
					currentCommandSet = commandSets.Dequeue();
				}
				else
				{
					currentCommandSet = null;
				}
			}
			while (currentCommandSet == null && commandSets.Count > 0);

			//Override default worker
			if (currentCommandSet != null)
			{
				currentCommandSet.MainCommand.Performer = gameObject;
				currentCommandSet.MainCommand.SignalReset();
			}
		}

		/// <summary>
		/// True when the tool belt holds any one of the listed requirements.
		/// </summary>
		private bool HasTool(ResourceRequirement[] toolRequirements)
		{
			return toolBelt.HasAnyResource(toolRequirements);
		}

		/// <summary>
		/// Only the front is inspected, so dequeuing stops at the first valid set and any invalid
		/// sets behind it stay queued.
		/// </summary>
		private void CleanQueue()
		{
			while (commandSets.Count > 0 && (commandSets.First == null
				|| (commandSets.First.MainCommand == null || commandSets.First.MainCommand.Action == null)))
			{
				commandSets.Dequeue();
			}
		}

        /// <summary>
        /// Passes false, so RemoveRestrictedWorker is not called for the matched commands.
        /// </summary>
        public void RemoveWork(params ActionType[] actionTypes)
        {
            if (currentCommandSet != null && currentCommandSet.MainCommand != null && currentCommandSet.MainCommand.Action != null)
            {
                if (actionTypes.Contains(currentCommandSet.MainCommand.Action.ActionType))
                {
                    RemoveWork(currentCommandSet, false);
                }
            }

            foreach (CommandSet cs in commandSets)
            {
                if (cs != null && cs.MainCommand != null && cs.MainCommand.Action != null && actionTypes.Contains(cs.MainCommand.Action.ActionType))
                {
                    RemoveWork(cs, false);
                }
            }
        }

		/// <summary>
		/// Removes a commandSet from either the currentCommandSet, or the list of all work combinations
		/// </summary>
		/// <param name="validateCommand">Function that matches the desired command to remove</param>
		/// <param name="actionTypes">The types of actions to test</param>
		public void RemoveWork(Func<Command, bool> validateCommand, params ActionType[] actionTypes)
		{
			if (currentCommandSet != null && currentCommandSet.MainCommand != null
				&& currentCommandSet.MainCommand.Action != null
				&& actionTypes.Contains(currentCommandSet.MainCommand.Action.ActionType)
				&& validateCommand(currentCommandSet.MainCommand))
			{
				RemoveWork(currentCommandSet, false);
			}

			foreach (CommandSet cs in commandSets)
			{
				if (cs != null && cs.MainCommand != null && cs.MainCommand.Action != null
					&& actionTypes.Contains(cs.MainCommand.Action.ActionType)
					&& validateCommand(cs.MainCommand))
				{
					RemoveWork(cs, false);
				}
			}
		}

		/// <summary>
		/// Removes (un-assigns) a command from this queue.
		/// 
		/// Removes the worker, the command, restriction, and potential master work
		/// </summary>
		public void RemoveWork(Command command, bool alsoRemoveWorkerRestriction = true)
		{
			if (commandSets == null) return;

			CommandSet cs = commandSets.FirstOrDefault(c => c.OwnsCommand(command));

			if (cs == null && currentCommandSet != null && currentCommandSet.OwnsCommand(command))
			{
				cs = currentCommandSet;
			}

			//Exit if not in in-process queue
			if (cs == null)
			{
				return;
			}

			RemoveWork(cs, alsoRemoveWorkerRestriction);

		}

		/// <summary>
		/// The set's MainCommand and its Action must be non-null. The cleanup of a current set runs
		/// before the worker is unassigned, and currentCommandSet is cleared last so the earlier
		/// identity checks still see it.
		/// </summary>
		private void RemoveWork(CommandSet commandSet, bool alsoRemoveWorkerRestriction = true)
		{
			if (currentCommandSet != null && commandSet == currentCommandSet)
			{
				currentCommandSet.Cleanup();
			}

			if (commandSet.MainCommand.Action.ActionType == ActionType.Herd)
			{
				// Herd actions are explicitly cancelled; other action types are only unassigned.
				commandSet.MainCommand.Action.CancelAction();
			}

			Command cmd = commandSet.MainCommand;

			cmd.UnassignWorker(gameObject);

			//If a MasterCommand, remove worker from that as well
			if (cmd.MasterCommand != null)
			{
				cmd.MasterCommand.UnassignWorker(gameObject);
			}

			//Allow other workers to do work
			if (alsoRemoveWorkerRestriction)
			{
				cmd.RemoveRestrictedWorker(gameObject);

				//If a MasterCommand, remove worker as restricted from that as well
				if (cmd.MasterCommand != null)
				{
					cmd.MasterCommand.RemoveRestrictedWorker(gameObject);
				}
			}

			if (commandSets.Contains(commandSet))
			{
				//Remove from the all work Queue
				commandSets.Remove(commandSet);
			}

			// Clearing Performer lets ActivateNextWork or another queue assign a new performer
			// later.
			cmd.Performer = null;
			
			if (commandSet == currentCommandSet)
			{
				currentCommandSet = null;
			}
		}

		private void ProcessComplete(CommandSet commandSet)
		{
			commandSet.Cleanup();
		}

		/// <summary>
		/// Called from CommandSet.Perform on each step of a command that needs a tool.
		/// </summary>
		internal void AttachTool()
		{
			if (currentCommandSet.MainCommand.RequiresTool)
			{
				CreateTool();
			}
		}

		/// <summary>
		/// Picks the first belt item, in inventory order, whose block ID equals any tool
		/// requirement resolved by name; ID 0 means no match. A match is spawned locally and on the
		/// other clients; with no match the set is abandoned through ActivateNextWork.
		/// </summary>
		private void CreateTool()
		{
			ushort bid = 0;
			foreach (KeyValuePair<Block, int> item in toolBelt.Inventory)
			{
				foreach (ResourceRequirement resource in currentCommandSet.MainCommand.Action.ToolRequirements)
				{
					var toolId = BlockManager.GetDefinition(resource.Name).BlockID;
					if (toolId == item.Key.ID)
					{
						bid = toolId;
						break;
					}
				}
				if (bid != 0) break;
			}

			if (bid != 0)
			{
				RPC("SpawnTool", NetworkReceivers.Others, bid);
				SpawnTool(bid);
			}
			else
			{
				ActivateNextWork();
			}
		}

		[BRPC]
		private void SpawnTool(ushort toolID)
		{
			// Asking again for the tool recorded in lastTool changes nothing.
			if (toolID == lastTool) return;

			if (_leftArmToolSlot == null) _leftArmToolSlot = gameObject.FindChild("LeftArm", true).gameObject.FindChild("ToolSlot", true).gameObject;
			// Every tool under the slot is hidden before the requested one is shown.
			DespawnTools();

			SpawnToolFromPool(toolID);
		}

		private void SpawnToolFromPool(ushort toolID)
		{
			GameObject item;
			// item == null also catches a pooled object that was destroyed, for example by
			// DisableTool; its entry is overwritten with a fresh instance.
			if (!_toolPool.TryGetValue(toolID, out item) || item == null)
			{
				// First throws if no registered tool carries this ID.
				var tool = ToolRegister.Tools.First(t => t.GetComponent<Tool>().ToolID == toolID);
				var newItem = UnityEngine.Object.Instantiate(tool);
				// Passing false keeps the prefab's local transform relative to the slot.
				newItem.transform.SetParent(_leftArmToolSlot.transform, false);
				if (_toolPool.ContainsKey(toolID))
				{
					_toolPool[toolID] = newItem;
				} 
				else
				{
					_toolPool.Add(toolID, newItem);
				}
			}
			else
			{
				item.SetActive(true);
			}
		}

		/// <summary>
		/// Deactivates rather than destroys, so SpawnToolFromPool can reactivate the same
		/// instances.
		/// </summary>
		private void DespawnTools()
		{
			if (_leftArmToolSlot != null)
			{
				for (var i = 0; i < _leftArmToolSlot.transform.childCount; i++)
				{
					_leftArmToolSlot.transform.GetChild(i).gameObject.SetActive(false);
				}
			}
		}

		/// <summary>
		/// Sent to all receivers, so unlike CreateTool there is no separate local call.
		/// </summary>
		internal void DetachTool()
		{
			if (gameObject.CompareTag("Kin"))
			{
				RPC("DestroyTool", NetworkReceivers.All);
			}
		}

		[BRPC]
		private void DestroyTool()
		{
			DespawnTools();
			lastTool = 0;
		}

		private void OnIdle()
		{
            // A walking worker keeps its action; otherwise it switches to Idle and a kin puts its
            // tool away.
            if (actionsTaken.CurrentAction != "Walking")
            {
                actionsTaken.AddAction("Idle", false);
                if (kinInfo != null)
                {
                    DetachTool();
                }
            }
		}

		private void OnActionFinished(BaseAction ba)
		{
			Destroy(ba);
		}

		/// <summary>
		/// Collects the resources needed by every listed command other than the one currently being
		/// performed.
		/// </summary>
		private static ResourceRequirement[] GetOtherJobsResources(CommandQueue queue)
		{
			List<ResourceRequirement> reqs = new List<ResourceRequirement>();
			foreach (Command work in queue.CommandWorkQueue)
			{
				//Note the not current job list to prevent collecting items necessary for activeJob
				if (work != queue.CurrentCommand && work != queue.currentCommandSet.CurrentCommand && work.Action != null && work.Action.RequiresResources)
				{
					reqs.AddRange(work.Action.Resources);
				}
			}

			return reqs.ToArray();
		}

		public void DisableTool()
		{
			if (kinInfo == null) return;
			// Destroys the instances outright; their pool entries then compare equal to null and
			// are rebuilt on the next spawn.
			if (_leftArmToolSlot != null) _leftArmToolSlot.DestroyChildren();
			lastTool = 0;
		}

		private bool ToolAwayCriteria()
		{
			// With no ActionsTaken, this is true; otherwise it is true for Sleep or Awake, or for
			// Bored while there is no current command.
			if (actionsTaken == null) return true;

			return actionsTaken.CurrentAction != "Idle" && actionsTaken.CurrentAction != "Walking"
			       && ((CurrentCommand == null && actionsTaken.CurrentAction == "Bored")
			           || actionsTaken.CurrentAction == "Sleep" || actionsTaken.CurrentAction == "Awake");
		}

		/// <summary>
		/// Matches a set's main command or its master command; unlike OwnsCommand, stored
		/// sub-commands are not checked.
		/// </summary>
		public bool HasCommand(Command command)
		{
			bool found = false;

			if (currentCommandSet != null)
			{
				if (currentCommandSet.MainCommand == command || currentCommandSet.MainCommand.MasterCommand == command)
				{
					return true;
				}
			}

			foreach (CommandSet cs in commandSets)
			{
				if (cs.MainCommand == command || cs.MainCommand.MasterCommand == command)
				{
					found = true;
					break;
				}
			}

			return found;
		}

		/// <summary>
		/// Compares actions by reference against main commands only.
		/// </summary>
		public bool HasAction(BaseAction action)
		{
			bool found = false;

			if (currentCommandSet != null && currentCommandSet.MainCommand != null && currentCommandSet.MainCommand.Action == action)
			{
				found = true;
			}
			else
			{
				foreach (CommandSet cs in commandSets)
				{
					if (cs != null && cs.MainCommand != null && cs.MainCommand.Action == action)
					{
						found = true;
						break;
					}
				}
			}

			return found;
		}

		/// <summary>
		/// Returns on the first main command whose action has this type, checking the current set
		/// before the queue.
		/// </summary>
		public bool HasActionType(ActionType at)
		{
			bool found = false;

			if (currentCommandSet != null && currentCommandSet.MainCommand != null && currentCommandSet.MainCommand.Action != null && currentCommandSet.MainCommand.Action.ActionType == at)
			{
				found = true;
			}
			else
			{
				foreach (CommandSet cs in commandSets)
				{
					if (cs != null && cs.MainCommand != null && cs.MainCommand.Action != null && cs.MainCommand.Action.ActionType == at)
					{
						found = true;
						break;
					}
				}
			}

			return found;
		}

	}
}
