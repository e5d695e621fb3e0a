using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code.Entities {
	/// <summary>
	/// The blocks an object takes up (the blocks its colliders cover). While enabled it reserves them in the BlockReserve;
	/// previews of objects being placed are disabled so that they reserve nothing.
	/// </summary>
	public class EntityVolume : MonoBehaviour {
		[SerializeField]
		private bool impathable = true;

		private Vector3 reservedAt;

		private void OnEnable() {
			EntityVolumeManager.Instance.Register(this);
			RefreshReserved();
		}

		private void OnDisable() {
			EntityVolumeManager.Instance.DeRegister(this);
			if (BlockReserve.Instance != null)
				BlockReserve.Instance.ReleaseAll(gameObject, impathable);
		}

		// An object placed or moved after it woke reserves the blocks it covers there.
		private void LateUpdate() {
			if (transform.position != reservedAt)
				RefreshReserved();
		}

		public IEnumerable<Coordinate> ComputeColliderCoords() {
			var coords = new HashSet<Coordinate>();
			foreach (var collider in GetComponentsInChildren<Collider>()) {
				var min = collider.bounds.min;
				var max = collider.bounds.max;
				for (int x = Mathf.FloorToInt(min.x + 0.01f); x < Mathf.CeilToInt(max.x - 0.01f); x++)
					for (int y = Mathf.FloorToInt(min.y + 0.01f); y < Mathf.CeilToInt(max.y - 0.01f); y++)
						for (int z = Mathf.FloorToInt(min.z + 0.01f); z < Mathf.CeilToInt(max.z - 0.01f); z++)
							coords.Add(new Coordinate(x, y, z));
			}
			return coords;
		}

		/// <summary>
		/// Reserves the blocks the object covers now (after it has moved or grown).
		/// </summary>
		public void RefreshReserved() {
			if (!enabled || BlockReserve.Instance == null)
				return;

			reservedAt = transform.position;
			BlockReserve.Instance.ReleaseAll(gameObject, impathable);
			foreach (var c in ComputeColliderCoords())
				BlockReserve.Instance.ReserveAt(c, gameObject, impathable);
		}
	}
}
