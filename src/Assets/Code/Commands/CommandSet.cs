/*
 * Wraps one main command together with its worker and owning queue, and advances it through Init,
 * Perform, then Finished or Impossible by one Perform call per queue tick. The first call only
 * moves the set from Init to Perform. Each later call points currentCommand at the main command,
 * asks the queue to attach or detach a tool, and performs that command. Finished and Impossible
 * are final, so Perform returns at once in either state. A list of stored sub-commands is pruned
 * on every call and cancelled by Cleanup.
 */
using System;
using System.Collections.Generic;
using Assets.Code.Commands.Actions;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.Commands
{
	[Serializable]
	public class CommandSet
	{
		[Serializable]
		public enum ExecuteState
		{
			Init,
			Perform,
			Impossible,
			Finished
		}

		[JsonProperty]
		private List<Command> commands = new List<Command>();
		[SerializeField]
		[JsonProperty]
		private Command mainCommand;
		[SerializeField]
		[JsonProperty]
		private Command currentCommand;
		[JsonProperty]
		private ExecuteState state = ExecuteState.Init;
		[JsonProperty]
		private GameObject worker;

		[JsonProperty]
		private CommandQueue commandQueue;

		public CommandSet(Command command, GameObject worker, CommandQueue cq)
		{
			this.worker = worker;
			mainCommand = command;
			commandQueue = cq;
		}

		[JsonIgnore]
		public ActionPriority Priority
		{
			get { return mainCommand.Action.Priority; }
		}

		[JsonIgnore]
		public Command MainCommand
		{
			get { return mainCommand; }
		}

		[JsonIgnore]
		public Command CurrentCommand
		{
			get { return currentCommand; }
		}

		[JsonIgnore]
		public ExecuteState State
		{
			get { return state; }
		}

		public override string ToString()
		{
			return mainCommand != null ? (mainCommand.Action != null ? mainCommand.Action.ActionType.ToString() : "null") : "null";
		}

		/// <summary>
		/// Does one hit of work
		/// </summary>
		public void Perform()
		{
			if (state == ExecuteState.Finished || state == ExecuteState.Impossible)
			{
				return;
			} 

			if (mainCommand == null || mainCommand.Action == null)
			{
				state = ExecuteState.Impossible;
				return;
			}

			// Runs before the state switch, so a finished or unworkable step is cleared and its
			// action destroyed before it is chosen again.
			CommandMaintenance();

			switch (state)
			{
				case ExecuteState.Init:
					state = ExecuteState.Perform;
					break;
				case ExecuteState.Perform:
					currentCommand = mainCommand;
					break;
			}

			if (state != ExecuteState.Finished && state != ExecuteState.Impossible)
			{
				if (currentCommand != null)
				{
					if (currentCommand.RequiresTool)
					{
						commandQueue.AttachTool();
					}
					else
					{
						commandQueue.DetachTool();
					}

					currentCommand.Performer = worker;
					currentCommand.Perform();
				}
				// The set finishes only when its main command does, whatever happened to the
				// stored sub-commands.
				if (mainCommand.Finished)
				{
					state = ExecuteState.Finished;
				}
			}
		}

		/// <summary>
		/// Stores any jobs that are completed, or removes them
		/// </summary>
		private void CommandMaintenance()
		{
			if (currentCommand != null)
			{
				if (currentCommand.Action == null || currentCommand.Action.Finished || currentCommand.CannotPerformWork)
				{
					// The action component is destroyed together with the step that no longer
					// runs.
					Component.Destroy(currentCommand.Action);
					if (commands != null)
					{
						commands.Remove(currentCommand);
					}
					currentCommand = null;
				}
			}

			//Check if there's a stored command that is finished, remove it
			if (commands != null)
			{
				// Iterates over a copy, so removing from the list during the loop is allowed.
				var coms = commands.ToArray();
				
				foreach (Command c in coms)
				{
					if (c == null || c.Action == null || c.Action.Finished || c.CannotPerformWork)
					{	
						commands.Remove(c);
					}
				}
			}
		}

		public void Cleanup()
		{
			if (commands != null)
			{
				// Cancels each stored sub-command and destroys its action; the main command is
				// left untouched.
				commands.ForEach(c =>
				{
					if (c != null)
					{
						c.Cancel();
						Component.Destroy(c.Action);
					}
				});
			}
		}

		/// <summary>
		/// True for the main command, its master command, or any stored sub-command, compared by
		/// reference; null is never owned.
		/// </summary>
		public bool OwnsCommand(Command command)
		{
			if (command == null)
			{
				return false;
			}

			if (mainCommand != null && mainCommand == command)
			{
				return true;
			}

			if (mainCommand != null && mainCommand.MasterCommand != null && mainCommand.MasterCommand == command)
			{
				return true;
			}

			if (commands == null) return false;

			foreach (Command c in commands)
			{
				if (c != null && c == command)
				{
					return true;
				}
			}

			return false;
		}
	}
}
