/*
 * Keeps one UI item under this object for each command in the work allocator's command collection.
 * Each change to that collection runs three passes in a fixed order: it destroys items whose
 * command is finished or no longer listed, refreshes assignees on the items that remain, then
 * creates items for commands that have none yet. The instances dictionary is the state shared by
 * the three passes. The handler is attached in Start and detached in OnDestroy.
 */
using Assets.Code.Commands;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Code.UI.WorkManagement
{
	public partial class WorkManager : MonoBehaviour
	{
		[SerializeField]
		private GameObject workItemPrefab;

		[SerializeField]
		private GameObject assigneePrefab;

		/// <summary>
		/// Maps each command to its UI item; the key set decides whether a command counts as new or
		/// existing.
		/// </summary>
		private Dictionary<Command, GameObject> instances = new Dictionary<Command, GameObject>();

		private void Start()
		{
			Engine.WorkAllocator.Commands.CollectionChanged += WorkChangedHandler;
		}

		private void OnDestroy()
		{
			Engine.WorkAllocator.Commands.CollectionChanged -= WorkChangedHandler;
		}

		private void WorkChangedHandler()
		{
			// Removal runs first so destroyed items are never updated, and creation runs last
			// because new items already get their assignees when they are built.
			RemoveFinishedCommands();
			UpdateExistingCommands();
			CreateNewCommands();
		}

		private void CreateNewCommands()
		{
			foreach (Command command in Engine.WorkAllocator.Commands)
			{
				if (!instances.ContainsKey(command))
				{
					GameObject item = Instantiate(workItemPrefab);
					// Passing false keeps the prefab's local layout values instead of preserving
					// its world position under the new parent.
					item.transform.SetParent(transform, false);
					CreateCommandTargetImage(item, command);
					UpdateAssignees(item, command);
					instances.Add(command, item);
				}
			}
		}

		private void UpdateExistingCommands()
		{
			foreach (KeyValuePair<Command, GameObject> instance in instances)
			{
				UpdateAssignees(instance.Value, instance.Key);
			}
		}

		private void RemoveFinishedCommands()
		{
			List<Command> removeList = new List<Command>();
			// Copies the commands into a hash set so each membership test in the loop is constant
			// time.
			HashSet<Command> commands = new HashSet<Command>(Engine.WorkAllocator.Commands);
			foreach (Command command in instances.Keys)
			{
				//bin dead commands, or compare
				if (command.Finished || !commands.Contains(command))
				{
					removeList.Add(command);
				}
			}
			// Removal is deferred to this list because changing a dictionary while enumerating its
			// keys throws.
			removeList.ForEach(r => { Destroy(instances[r]); instances.Remove(r); });
		}

		private void Update()
		{
			
		}
	}
}
