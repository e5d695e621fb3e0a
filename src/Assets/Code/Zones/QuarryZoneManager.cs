/*
 * Digs a rectangular zone out one horizontal layer at a time. SetZoneRange places the outline and
 * a one-block-high collider over the zone, and the first SetMiningDepth starts the MonitorZone
 * coroutine. For each layer, that coroutine first takes ladders from the global inventory, waiting
 * while there are none. It then makes one Mine command per solid cell, hands them to the
 * WorkAllocator limited to the assigned Kin, and waits until they are done. StopZone or the last
 * layer ends in CancelAndDestroy, which withdraws unfinished commands and destroys the zone.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Game;
using Assets.Code.Persistence;
using Assets.Code.UI;
using Assets.Code.UI.Selection;
using Assets.Code.Utility;
using BeardedManStudios.Network;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.Zones
{
	/// <summary>
	/// A quarry: the assigned Kin mine the zone out layer by layer, down to the mining depth.
	/// Every layer below the first takes a ladder from the global inventory so the Kin can climb in and out.
	/// </summary>
	public class QuarryZoneManager : MonoBehaviour
	{
		/// <summary>
		/// Holds each enabled quarry: OnEnable adds it and OnDisable removes it, so a destroyed
		/// zone drops out.
		/// </summary>
		public static readonly HashSet<QuarryZoneManager> AllQuarries = new HashSet<QuarryZoneManager>();

		[SerializeField]
		private CoordinateRange zoneRange;
		[SerializeField]
		private int miningDepth;
		[SerializeField]
		private bool includeBlocksAbove;
		[SerializeField]
		private List<GameObject> assignees = new List<GameObject>();
		[SerializeField]
		private bool started;
		[SerializeField]
		private bool destroying;
		[SerializeField]
		private int laddersConsumed;
		[SerializeField]
		private bool topLayerCompleted;

		private BoxCollider boxCollider;
		private ImageColourFader imageColourFader;
		/// <summary>
		/// The current layer's commands keyed by cell; it is not serialized, so it is empty after a
		/// load until MonitorZone builds that layer again.
		/// </summary>
		private readonly Dictionary<Coordinate, Command> commands = new Dictionary<Coordinate, Command>();

		public int MiningDepth { get { return miningDepth; } }
		/// <summary>
		/// Read only when MonitorZone starts, so setting it after the work has begun changes
		/// nothing in that run.
		/// </summary>
		public bool IncludeBlocksAbove { get { return includeBlocksAbove; } set { includeBlocksAbove = value; } }
		public List<GameObject> Assignees { get { return assignees; } }
		public bool Started { get { return started; } }
		public bool Destroying { get { return destroying; } }
		public int LaddersConsumed { get { return laddersConsumed; } }
		public bool TopLayerCompleted { get { return topLayerCompleted; } }

		private void OnEnable()
		{
			AllQuarries.Add(this);
			if (started && GameManager.SceneReady)
				StartCoroutine(MonitorZone());
		}

		private void OnDisable()
		{
			AllQuarries.Remove(this);
		}

		public void SetZoneRange(CoordinateRange range)
		{
			zoneRange = range;
			CreateCollider();
		}

		public void SetMiningDepth(int depth)
		{
			// The loop's bound in MonitorZone reads miningDepth before each layer, so a later call
			// lengthens or shortens the remaining digging; only the first call starts the
			// coroutine.
			miningDepth = depth;
			if (!started)
			{
				started = true;
				StartCoroutine(MonitorZone());
			}
		}

		public void AssignKin(GameObject kin)
		{
			if (assignees.Contains(kin))
				return;

			assignees.Add(kin);
			// Commands made later get every assignee in CreateLayerWork, so only the existing ones
			// need the new worker here.
			foreach (var command in commands.Values)
				command.AddRestrictedWorker(kin);
		}

		public void UnAssignKin(GameObject kin)
		{
			if (!assignees.Remove(kin))
				return;

			foreach (var command in commands.Values)
				command.RemoveRestrictedWorker(kin);
		}

		public bool IsAssigned(GameObject kin)
		{
			return assignees.Contains(kin);
		}

		public bool IsManaging(Command command)
		{
			return commands.ContainsValue(command);
		}

		/// <summary>
		/// Cancels the remaining work and removes the zone
		/// </summary>
		public void StopZone()
		{
			destroying = true;
			// Once started, the coroutine sees destroying at its next check and ends the zone
			// itself.
			if (!started)
				CancelAndDestroy();
		}

		private void CreateCollider()
		{
			var start = zoneRange.Start;
			var end = zoneRange.End;
			// The outline sits one level above the zone, e.g. a range at Y 10 is drawn at Y 11,
			// matching the collider centred one unit up with height 1.
			start.Y++;
			end.Y++;

			var rect = GetComponentInChildren<SelectionRect>(true);
			if (rect != null)
				rect.SetPosition(start, end);

			if (boxCollider == null)
				boxCollider = gameObject.AddComponent<BoxCollider>();

			boxCollider.center = zoneRange.Centre + Vector3.up;
			var size = zoneRange.Size.ToVector3();
			size.y = 1;
			boxCollider.size = size;

			imageColourFader = GetComponentInChildren<ImageColourFader>(true);
		}

		/// <summary>
		/// After a load: the zone's outline and collider again, and its work taken up where it stopped (the layer's
		/// old command targets are dropped: the layer's work is made again for the blocks still there).
		/// </summary>
		[OnLateDeserialized]
		public void OnLateDeserialize(System.Runtime.Serialization.StreamingContext context)
		{
			CreateCollider();
			assignees.RemoveAll(kin => kin == null); // a Kin the load did not find
			// Command targets are the children holding a BaseAction, so this drops the stale work;
			// MonitorZone rebuilds the layer from the cells still solid.
			foreach (var action in GetComponentsInChildren<BaseAction>(true))
				Destroy(action.gameObject);
			if (started)
				StartCoroutine(MonitorZone());
		}

		private void OnMouseEnter()
		{
			if (imageColourFader != null) imageColourFader.FadeIn();
		}

		private void OnMouseExit()
		{
			if (imageColourFader != null) imageColourFader.FadeOut();
		}

		private void OnMouseOver()
		{
			if (Input.GetMouseButtonDown(1))
			{
				// A right click opens the management panel under the canvas's UserInterface child,
				// bound to this zone.
				var canvas = Engine.Canvas.FindChild("UserInterface", true);
				var panel = Instantiate(Resources.Load<GameObject>("QuarryManagerUI"));
				panel.transform.SetParent(canvas.transform, false);
				panel.GetComponent<UI.ZoneManagement.QuarryManager>().Init(this);
			}
		}

		private IEnumerator MonitorZone()
		{
			while (!GameManager.SceneReady)
				yield return null;

			var top = zoneRange.Max.Y;
			var highest = includeBlocksAbove ? HighestBlockAbove(top) : top;

			// Example: top 10, depth 3 and nothing above gives layers 10, 9, 8; with blocks above
			// up to Y 12, layers 12 and 11 come first.
			for (var y = highest; y > top - miningDepth && y >= 0; y--)
			{
				// one ladder for every level below the surface
				var depth = top - y;
				// depth is 0 for the top layer and negative above it, so those take no ladder;
				// laddersConsumed is saved, so a resumed quarry does not pay again for layers
				// already reached.
				while (!destroying && depth > laddersConsumed)
				{
					if (Engine.GlobalInventory.HasItem(new Item(Engine.BlockManager.CreateBlock("Ladder"), 1)))
					{
						Engine.GlobalInventory.TakeItem("Ladder", 1);
						// The ladder goes at the zone's Min corner, in the layer just mined above
						// this one.
						PlaceLadder(new Coordinate(zoneRange.Min.X, y + 1, zoneRange.Min.Z));
						laddersConsumed++;
					}
					else
					{
						yield return new WaitForSeconds(1f);
					}
				}

				CreateLayerWork(y);

				// A command whose Action is null counts as done, and with no commands (a layer
				// already empty, as when resuming) the wait ends at once.
				while (!destroying && commands.Values.Any(c => !c.Finished && c.Action != null && !c.Action.Finished))
					yield return new WaitForSeconds(1f);

				if (destroying)
					break;

				ClearCommands();
				// Layers above the zone's top, reached through includeBlocksAbove, do not count.
				if (y <= top)
					topLayerCompleted = true;
			}

			// Also reached when the loop breaks on destroying.
			topLayerCompleted = true;
			CancelAndDestroy();
		}

		private int HighestBlockAbove(int top)
		{
			var highest = top;
			for (var x = zoneRange.Min.X; x <= zoneRange.Max.X; x++)
			{
				for (var z = zoneRange.Min.Z; z <= zoneRange.Max.Z; z++)
				{
					// Checks every column of the zone up to TerrainHeight; with nothing above, top
					// is returned.
					for (var y = top + 1; y < Engine.GameManager.TerrainHeight; y++)
					{
						if (!Engine.TerrainEntity[new Coordinate(x, y, z)].Empty && y > highest)
							highest = y;
					}
				}
			}

			return highest;
		}

		private void CreateLayerWork(int y)
		{
			for (var x = zoneRange.Min.X; x <= zoneRange.Max.X; x++)
			{
				for (var z = zoneRange.Min.Z; z <= zoneRange.Max.Z; z++)
				{
					var c = new Coordinate(x, y, z);
					if (Engine.TerrainEntity[c].Empty)
						continue;

					var commandTarget = Instantiate(Resources.Load<GameObject>("Command Target"));
					var action = ActionAdder.AddAction(commandTarget, ActionType.Mine);
					commandTarget.transform.SetParent(transform);
					commandTarget.transform.position = c.ToVector3();
					var wp = commandTarget.AddComponent<WorkPlace>();
					// A block is never mined from the cell above it, so a layer below the ground beside the zone is reached
					// from as high as that ground (a one-cell quarry's only open cells are above its layer).
					var reach = Mathf.Max(1, zoneRange.Max.Y + 1 - y);
					foreach (var offset in new CubicIterator(-Coordinate.One, new Coordinate(1, reach, 1)))
					{
						// Offset zero is the block being mined itself.
						if (offset != Coordinate.Zero && offset != Coordinate.Up)
							wp.AddLocation(offset);
					}

					var persistence = commandTarget.GetComponent<PersistenceItems>();
					if (persistence != null)
						persistence.Components = new Component[] { wp };

					var command = new Command(action, commandTarget);
					// With no assignees the command is left open to any worker.
					if (assignees.Count > 0)
						command.AddRestrictedWorker(assignees.ToArray());

					// Each cell occurs once per layer and ClearCommands empties the map between
					// layers, so Add meets no duplicate key.
					commands.Add(c, command);
					Engine.WorkAllocator.AddCommand(command);
				}
			}
		}

		private void PlaceLadder(Coordinate pos)
		{
			var prefab = Engine.ObjectManager.GetPrefabFromName("Ladder");
			if (prefab == null)
				return;

			// Prefabs listed for network creation go through Networking.Instantiate, which
			// positions and tracks the ladder in its callback; any other prefab is created locally
			// and configured the same way.
			if (NetworkingManager.Instance.NetworkInstantiates.Contains(prefab))
			{
				Networking.Instantiate(prefab, NetworkReceivers.AllBuffered, (s) => ConfigLadder(s.gameObject, pos));
			}
			else
			{
				ConfigLadder(Instantiate(prefab), pos);
			}
		}

		private static void ConfigLadder(GameObject go, Coordinate pos)
		{
			go.transform.position = pos.ToVector3();
			Engine.ObjectTracker.TrackObject(go);
		}

		private void ClearCommands()
		{
			foreach (var pair in commands)
			{
				if (pair.Value.TargetObject != null)
					Destroy(pair.Value.TargetObject);
			}

			commands.Clear();
		}

		private void CancelAndDestroy()
		{
			foreach (var command in commands.Values)
			{
				// Only unfinished commands are withdrawn from the allocator; ClearCommands then
				// destroys every target.
				if (!command.Finished)
					Engine.WorkAllocator.RemoveCommand(command, true, true);
			}

			ClearCommands();
			// Destroying the object disables this component, and OnDisable removes it from
			// AllQuarries.
			Destroy(gameObject);
		}
	}
}
