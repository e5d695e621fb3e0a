/*
 * Runs a rectangular farming zone as a set of FarmBlock objects, one per visited coordinate, which
 * a long-running coroutine creates as needed and drives one at a time through each block's Process
 * coroutine. Tree seeds walk a sparse 10-unit grid on the top layer, while other seeds use a
 * CubicIterator over the whole range. Changing the seed, farmer or logger pushes the change into
 * the existing blocks. SetToDestroy flags every block, and the loop destroys the GameObject once
 * all blocks are Destroyed or Invalid. Before serialization the block dictionary is flattened into
 * serializedBlocks, and after deserialization it is rebuilt and monitoring restarts.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using UnityEngine;

using Assets.Code.Attributes;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Persistence;
using Assets.Code.Plants;
using Assets.Code.UI;
using Assets.Code.UI.Selection;
using Assets.Code.UI.ZoneManagement;
using Assets.Code.Utility;

namespace Assets.Code.Zones
{
	public class FarmZoneManager : MonoBehaviour
	{
		[SerializeField]
		private float blockDelay = 1.0f;
		[SerializeField]
		private CoordinateRange zoneRange;
		[SerializeField]
		public Block seed;
		[SerializeField]
		private bool isTree;
		[SerializeField]
		private GameObject farmer;
		[SerializeField]
		private GameObject logger;
		[SerializeField]
		private bool destroying = false;
		[SerializeField]
		private Health farmerHealth;
		[SerializeField]
		private Health loggerHealth;
		[SerializeField]
		private bool harvestMature = true;
		[JsonIgnore]
		[SerializeField]
		private GameObject errorPanel;

		private BoxCollider boxCollider;
		private ImageColourFader imageColourFader;

		private Dictionary<Coordinate, FarmBlock> blocks = new Dictionary<Coordinate, FarmBlock>();
		[SerializeField]
		private FarmBlock[] serializedBlocks;

		private bool monitoring;
		private bool init;

		/// <summary>
		/// True only when at least one block exists and every block is Tilled, Planted or Invalid,
		/// so a zone with no blocks yet reports false.
		/// </summary>
		public bool IsTilled
		{
			get
			{
				return blocks.Count > 0 &&
							 blocks.Values.All(b => b.State == FarmBlockState.Tilled ||
																			b.State == FarmBlockState.Planted ||
																			b.State == FarmBlockState.Invalid);
			}
		}

		public GameObject Farmer
		{
			get
			{
				return farmer;
			}
		}

		public GameObject Logger
		{
			get
			{
				return logger;
			}
		}

		public bool Destroying
		{
			get
			{
				return destroying;
			}
		}

		public bool HarvestMature
		{
			get
			{
				return harvestMature;
			}
		}

		void OnEnable()
		{
			// The loop starts only when a non-zero seed ID is set and no loop is already marked as
			// running. The collider is rebuilt on every enable.
			if (seed.ID != 0 && !monitoring)
			{
				StartCoroutine(MonitorZone());
			}

			CreateCollider();
		}

		void OnDisable()
		{
			// Clearing the flag lets a later OnEnable or SetSeed start a new monitoring loop.
			monitoring = false;
		}

		public void LaunchUI()
		{
			var canvas = Engine.Canvas.FindChild("UserInterface", true);
			var panelPrefab = Resources.Load<GameObject>("FarmingManagerUI");
			var panel = GameObject.Instantiate(panelPrefab);
			panel.transform.SetParent(canvas.transform, false);
			var ui = panel.GetComponent<FarmingManager>();
			ui.Init(this);
		}

		public void SetToDestroy()
		{
			destroying = true;
			// Iterates over a snapshot, so the dictionary can change during the calls without
			// breaking the enumeration.
			foreach (var block in blocks.Values.ToArray())
			{
				block.StartDestroy();
			}
		}

		public void SetZoneRange(CoordinateRange range)
		{
			zoneRange = range;
			CreateCollider();
		}

		private void CreateCollider()
		{
			var start = zoneRange.Start;
			var end = zoneRange.End;
			// Both corners are raised one layer, so the selection rectangle sits above the range.
			// The collider is then centred half a unit below that rectangle and given a height of
			// 1.
			start.Y++;
			end.Y++;

			var rect = GetComponentInChildren<SelectionRect>(true);
			rect.SetPosition(start, end);

			if (boxCollider == null)
			{
				boxCollider = gameObject.AddComponent<BoxCollider>();
			}
			boxCollider.center = (rect.transform.position - new Vector3(0, 0.5f, 0));
			var size = zoneRange.Size.ToVector3();
			size.y = 1;
			boxCollider.size = size;

			imageColourFader = GetComponentInChildren<ImageColourFader>(true);
		}

		private void OnMouseEnter()
		{
			imageColourFader.FadeIn();
		}

		private void OnMouseExit()
		{
			imageColourFader.FadeOut();
		}

		private void OnMouseOver()
		{
			// A right-click over the zone's collider opens the management panel.
			if (Input.GetMouseButtonDown(1))
			{
				LaunchUI();
			}
		}

		public void SetSeed(Block seed)
		{
			this.seed = seed;
			// The plant type chosen here decides which iteration pattern MonitorZone uses on its
			// next pass.
			this.isTree = HelperMethods.GetPlantFromSeed(seed.ID, Coordinate.Zero)
							 .GetComponent<Plant>().PlantType.In(PlantType.Tree, PlantType.FruitTree);
			// The first seed starts the loop; any later seed is passed on to the blocks that
			// already exist.
			if (!monitoring)
			{
				StartCoroutine(MonitorZone());
			}
			else
			{
				foreach (var block in blocks.Values.ToArray())
				{
					block.UpdateSeed(this.seed);
				}
			}
		}

		public void AssignFarmer(GameObject farmer)
		{
			this.farmer = farmer;
			this.farmerHealth = farmer != null ? farmer.GetComponent<Health>() : null;
			UpdateFarmerCommands();
		}

		public void AssignLogger(GameObject logger)
		{
			this.logger = logger;
			this.loggerHealth = logger != null ? logger.GetComponent<Health>() : null;
			UpdateLoggerCommands();
		}

		public void SetAutoHarvest(bool h)
		{
			harvestMature = h;
		}

		[OnSerializing]
		public void OnBeforeSerialize(StreamingContext context)
		{
			serializedBlocks = blocks.Values.ToArray();
		}

		[OnLateDeserialized]
		public void OnLateDeserialize(StreamingContext context)
		{
			if (serializedBlocks != null && serializedBlocks.Length > 0)
			{
				// ToDictionary throws if two saved blocks share a Location.
				blocks = serializedBlocks.ToDictionary(s => s.Location, s => s);
			}

			CreateCollider();
			// Starts a loop without checking monitoring, since after a load none is assumed to be
			// running.
			StartCoroutine(MonitorZone());

			if (farmerHealth == null && farmer != null)
			{
				farmerHealth = farmer.GetComponent<Health>();
			}

			if (loggerHealth == null && logger != null)
			{
				loggerHealth = logger.GetComponent<Health>();
			}
		}

		private IEnumerator MonitorZone()
		{
			monitoring = true;
			
			while (true)
			{
				// Each pass waits until the scene is ready.
				while (!GameManager.SceneReady)
				{
					yield return null;
				}

				ToggleErrorPanel();

				if (destroying)
				{
					if(blocks.Values.All(b => b.State == FarmBlockState.Destroyed || b.State == FarmBlockState.Invalid))
					{
						Destroy(this.gameObject);
						break;
					}
				}

				// For trees, a Min.X of 0 and a Max.X of 25 gives X values of 0, 10 and 20, with
				// the same steps along Z.
				var coordinateIterator = isTree ? Iterator(zoneRange.Min, zoneRange.Max, 10) : new CubicIterator(zoneRange);

				foreach (var coordinate in coordinateIterator)
				{
					FarmBlock block;
					if (!blocks.TryGetValue(coordinate, out block))
					{
						block = new FarmBlock(coordinate, seed, farmer, logger, this);
						blocks.Add(coordinate, block);
					}

					// If either assigned worker is dead, every block drops both workers and
					// Process is skipped.
					if((farmerHealth != null && farmerHealth.Status == HealthState.Dead) || (loggerHealth != null && loggerHealth.Status == HealthState.Dead))
					{
						block.RemoveFarmer();
						block.RemoveLogger();
					}
					else
					{
						if (destroying)
						{
							block.StartDestroy();
						}

						// Blocks are processed strictly in sequence, each one finishing before the
						// next starts.
						yield return StartCoroutine(block.Process());
					}

					// The per-block delay applies only to the first full pass. Later passes run
					// back to back, one frame apart.
					if (!init)
					{
						yield return new WaitForSeconds(blockDelay);
					}
				}

				init = true;

				yield return null;
			}
		}

		private void ToggleErrorPanel()
		{
			errorPanel.SetActive((farmerHealth != null && farmerHealth.Status == HealthState.Dead) || (loggerHealth != null && loggerHealth.Status == HealthState.Dead));
		}

		/// <summary>
		/// Every yielded coordinate takes its Y from end, so only the top layer is visited.
		/// </summary>
		private IEnumerable<Coordinate> Iterator(Coordinate start, Coordinate end, int skip)
		{
			for (int x = start.X; x <= end.X; x += skip)
			{
				for (int z = start.Z; z <= end.Z; z += skip)
				{
					yield return new Coordinate(x, end.Y, z);
				}
			}
		}

		private void UpdateFarmerCommands()
		{
			foreach (var block in blocks.Values.ToArray())
			{
				// A null farmer removes the farmer from every block instead of reassigning it.
				if (this.farmer == null)
				{
					block.RemoveFarmer();
				}
				else
				{
					block.UpdateFarmer(farmer);
				}
			}
		}

		private void UpdateLoggerCommands()
		{
			foreach (var block in blocks.Values.ToArray())
			{
				if (this.logger == null)
				{
					block.RemoveLogger();
				}
				else
				{
					block.UpdateLogger(logger);
				}
			}
		}
	}
}
