/*
 * Spawns kin into the world through networked instantiation, both the starting group and later
 * arrivals. Update drives two independent timers: a random one, rerolled to a fresh interval after
 * each spawn and only advanced while the kin count is under the population limit, and a fixed food
 * check that spawns when stored nutrition outpaces the population. FindSpawnPoint supplies every
 * spawn position by walking precomputed offsets outward from a centre until it finds walkable,
 * flat ground. Both spawn paths place a teleporter at the site, and random arrivals also queue an
 * alert whose action points the camera there.
 */
namespace Code.World
{
	using System.Linq;

	using Assets.Code.Attributes;
	using Assets.Code.Commands.Skills;
	using Assets.Code.Entities;
	using Assets.Code.Game;
	using Assets.Code.Library;
	using Assets.Code.Utility;
	using Assets.Code.UI;
	using Assets.Code.Pathfinding;
	using Assets.Code.UI.Notifications;

	using BeardedManStudios.Network;

	using Code.Attributes.Kin;

	using UnityEngine;

	using Newtonsoft.Json;

	public class KinSpawnManager : MonoBehaviour
	{
		#region Settings
		[JsonIgnore]
		[SerializeField]
		private PathValidator pathValidator;
		[JsonIgnore]
		[SerializeField]
		private GameObject teleporterPrefab;
		#endregion

		#region RandomSpawns
		[Header("Settings")]
		[Header("RandomSpawns")]
		[JsonIgnore]
		[SerializeField]
		private float minTimeBetweenSpawn = 60.0f;
		[JsonIgnore]
		[SerializeField]
		private float maxTimeBetweenSpawn = 120.0f;
		[JsonIgnore]
		[SerializeField]
		private float randomPopulationLimit = 20.0f;
		#endregion

		#region FoodQtySpawns
		[Header("FoodQtySpawns")]
		[JsonIgnore]
		[SerializeField]
		private float checkFoodLevelsTime = 300f;
		#endregion

		/// <summary>
		/// Seconds the random timer must reach before the next random spawn, rolled by
		/// ComputeTargetTime between the min and max settings (60 to 120 by default).
		/// </summary>
		[SerializeField]
		private float targetTime;
		[SerializeField]
		private float randomElapsed;
		[SerializeField]
		private float foodElapsed;

		/// <summary>
		/// Horizontal offsets around a centre, sorted nearest first so the spawn search tries the
		/// closest columns before farther ones.
		/// </summary>
		private Coordinate[] blocksInRadius;

		private void Awake()
		{
			// Built once, because the sorted offset list is reused by every spawn search.
			blocksInRadius = new CubicIterator(new Coordinate(-128, 0, -128), new Coordinate(128, 0, 128))
			.OrderBy(c => c.LengthSquared())
			.ToArray();

			ComputeTargetTime();
		}

		private void Update()
		{
			// A missing GameManager does not block spawning; only an explicit AllowPortalSpawn of
			// false stops both timers.
			if (GameManager.Instance != null && !GameManager.Instance.AllowPortalSpawn)
			{
				return;
			}
			// While the population is at or above the limit, the random timer pauses rather than
			// resetting, so it resumes from where it stopped.
			if (KinInfo.AllKin.Count < this.randomPopulationLimit)
			{
				this.randomElapsed += Time.deltaTime;
				if (this.randomElapsed >= this.targetTime)
				{
					this.randomElapsed = 0f;
					this.ComputeTargetTime();
					this.SpawnKinAtRandomLocation();
				}
			}

			{
				this.foodElapsed += Time.deltaTime;
				if (this.foodElapsed >= this.checkFoodLevelsTime)
				{
					this.foodElapsed = 0f;
					// Example: a total NV of 750 gives 7.5, which exceeds 5 kin + 2 = 7, so one
					// kin spawns; with 6 kin the threshold is 8 and nothing spawns.
					float totalNV = QuantityPanel.ComputeTotalNV() / 100f;
					if (totalNV > KinInfo.AllKin.Count + 2)
					{
						this.SpawnKinAtRandomLocation();
					}
				}
			}
		}

		private void SpawnKinAtRandomLocation()
		{
			Coordinate pos = this.SpawnKin(SpawnLocation.Random);
			// The action is handed to the alert, so the camera moves only when that action is
			// invoked, not at spawn time.
			AlertManager.Instance.Enqueue("Portal Activation!" + "<size=10>" + "\n" + "Incoming Kin" + "</size>", 7, FocusCamera(pos));
			SpawnTeleporter(pos);
		}

		private static UnityEngine.Events.UnityAction FocusCamera(Coordinate pos)
		{
			return new UnityEngine.Events.UnityAction(() =>
			{
				var rts = Controls.Instance.CurrentCamera.GetComponent<RtsVoxelCamera>();
				if (rts != null)
				{
					rts.LookAt = pos.ToVector3();
					// Zoom distance grows with the spawn height, keeping higher ground in frame.
					rts.Distance = pos.Y + 7;
				}
			});
		}

		private void SpawnTeleporter(Coordinate pos)
		{
			var teleporter = Instantiate(this.teleporterPrefab);
			teleporter.transform.position = pos.ToVector3();
			teleporter.SetActive(true);
		}

		public Coordinate SpawnInitialKin()
		{
			var pos = this.FindSpawnPoint(SpawnLocation.Centre);
			int childrenSpawned = 0;
			// The first two kin are always children and the rest are adults, with a 5% chance of
			// an elder each; a starting count of 2 or fewer yields only children.
			for (int i = 0; i < Engine.GameManager.StartingKin; ++i)
			{
				AgeID ageID;
				if (childrenSpawned < 2)
				{
					ageID = AgeID.Child;
					++childrenSpawned;
				}
				else
				{
					ageID = HelperMethods.Random.NextDouble() < 0.05 ? AgeID.Elder : AgeID.Adult;
				}
				this.SpawnRandomKin(ageID, pos);
			}
			this.SpawnTeleporter(pos);

			return pos;
		}

		private void ComputeTargetTime()
		{
			this.targetTime = HelperMethods.Random.NextFloat(this.minTimeBetweenSpawn, this.maxTimeBetweenSpawn);
		}

		private Coordinate SpawnKin(SpawnLocation spawnLocation)
		{
			var pos = this.FindSpawnPoint(spawnLocation);
			double rnd = HelperMethods.Random.NextDouble();
			// Random arrivals split 30% child, 30% adult, 40% elder.
			this.SpawnRandomKin(
				rnd < 0.3 ? AgeID.Child :
				rnd < 0.6 ? AgeID.Adult :
				AgeID.Elder, pos);
			return pos;
		}

		private void SpawnRandomKin(AgeID ageID, Coordinate pos)
		{
			// The setup runs in the callback on the instantiated object, so position, skills and
			// model are applied after creation; any number of kin can share one pos.
			Networking.Instantiate(Resources.Load<GameObject>("Kin"), NetworkReceivers.AllBuffered, snmb =>
			{
				var kinGameObject = snmb.gameObject;
				kinGameObject.transform.position = pos.ToVector3();
				kinGameObject.SetActive(true);

				var assignedSkills = kinGameObject.GetComponent<AssignedSkills>();
				assignedSkills.AssignRandomSkillsMinimum();

				kinGameObject.GetComponent<Assets.Code.Behaviour.SignalMove>().Signal(5);
				kinGameObject.transform.SetParent(Engine.ObjectTracker.transform);

				kinGameObject.GetComponent<KinMaker>().GenerateRandomKin(ageID);
				kinGameObject.GetComponent<KinInfo>().ReplicateModel();
			});
		}

		private Coordinate FindSpawnPoint(SpawnLocation spawnLocation)
		{
			// Centre spawns search around the origin; random spawns search around a random point
			// in a random chunk.
			Coordinate CentrePos = (spawnLocation == SpawnLocation.Centre) ? Coordinate.Zero : ComputeRandomLocation();

			for (int i = 0; i < blocksInRadius.Length; i++)
			{
				var delta = blocksInRadius[i];
				var rndPos = delta + CentrePos;
				Coordinate topBlock;
				HelperMethods.FindTopTerrainBlock(rndPos.X, rndPos.Z, out topBlock);
				// A candidate needs a walkable cube directly above its top block and eight
				// neighbours of equal height; the returned point is that cube above, not the block
				// itself.
				if (pathValidator.OnCube(topBlock + Coordinate.Up) && IsFlat(topBlock))
				{
					return topBlock + Coordinate.Up;
				}
			}
			// If no offset qualifies, the top of column (0,0) is used without checking walkability
			// or flatness.
			Debug.LogWarning("Could not find a spawn point, defaulting to centre");
			HelperMethods.FindTopTerrainBlock(0, 0, out Coordinate tb);
			return tb + Coordinate.Up;
		}

		private static Coordinate ComputeRandomLocation()
		{
			var chunkIndex = HelperMethods.Random.Next(Engine.ChunkManager.Chunks.Length);
			var randChunk = Engine.ChunkManager.Chunks[chunkIndex];
			return new Coordinate(
				HelperMethods.Random.Next(randChunk.TerrainRange.Start.X, randChunk.TerrainRange.End.X),
				0,
				HelperMethods.Random.Next(randChunk.TerrainRange.Start.Z, randChunk.TerrainRange.End.Z));
		}

		private static bool IsFlat(Coordinate pos)
		{
			// Compares the top terrain height of the eight surrounding columns with pos.Y; any
			// single step up or down rejects the spot.
			for (int i = -1; i <= 1; i++)
			{
				for (int j = -1; j <= 1; j++)
				{
					if (i == 0 && j == 0)
					{
						continue;
					}
					HelperMethods.FindTopTerrainBlock(pos.X + i, pos.Z + j, out Coordinate terrainPos);
					if (terrainPos.Y != pos.Y)
					{
						return false;
					}
				}
			}
			return true;
		}
	}
}
