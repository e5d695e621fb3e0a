using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.Utility;
using BeardedManStudios.Network;
using UnityEngine;

namespace Assets.Code.World
{
	/// <summary>
	/// Keeps the world stocked with wild animals: every so often a small group of one species (its males and
	/// females) is spawned on open ground, while the animal count is below GameManager.GetAnimalCap.
	/// </summary>
	public class AnimalManager : MonoBehaviour
	{
		public GameObject[] animalPrefabs;

		public float SpawnIntervalSeconds = 30f;
		public int MaxGroupSize = 3;
		public int SpawnAttempts = 10;

		private float elapsed;

		private void Update()
		{
			if (!GameManager.SceneReady || animalPrefabs == null || animalPrefabs.Length == 0)
				return;

			elapsed += Time.deltaTime;
			if (elapsed < SpawnIntervalSeconds)
				return;

			elapsed = 0f;
			var room = Engine.GameManager.GetAnimalCap() - AnimalInfo.AllAnimals.Count;
			if (room <= 0)
				return;

			Coordinate pos;
			if (FindSpawnPoint(out pos))
			{
				// a group of one kind, each of them a male or a female of it (the kind's prefabs)
				var type = animalPrefabs[HelperMethods.Random.Next(animalPrefabs.Length)].GetComponent<AnimalInfo>().AnimalType;
				var kind = animalPrefabs.Where(p => p.GetComponent<AnimalInfo>().AnimalType == type).ToArray();
				var count = Mathf.Min(room, HelperMethods.Random.Next(1, MaxGroupSize + 1));
				for (var i = 0; i < count; i++)
					Spawn(kind[HelperMethods.Random.Next(kind.Length)], pos);
			}
		}

		private bool FindSpawnPoint(out Coordinate pos)
		{
			var radius = GameSettings.WorldSizeToBlockRadius(Engine.ChunkManager.WorldSize) - 2;
			for (var i = 0; i < SpawnAttempts; i++)
			{
				Coordinate top;
				var x = HelperMethods.Random.Next(-radius, radius);
				var z = HelperMethods.Random.Next(-radius, radius);
				if (HelperMethods.FindTopTerrainBlock(x, z, out top))
				{
					pos = top + Coordinate.Up;
					if (Engine.TerrainEntity[pos].Empty && BlockReserve.Instance.IsPathable(pos))
						return true;
				}
			}

			pos = Coordinate.Zero;
			return false;
		}

		private static void Spawn(GameObject prefab, Coordinate pos)
		{
			var position = pos.ToVector3();
			Networking.Instantiate(prefab, NetworkReceivers.AllBuffered, (s) =>
			{
				s.gameObject.transform.position = position;
				Engine.ObjectTracker.TrackObject(s.gameObject);
			});
		}
	}
}
