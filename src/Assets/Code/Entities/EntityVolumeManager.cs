using System.Collections.Generic;

namespace Assets.Code.Entities {
	/// <summary>
	/// Keeps the enabled EntityVolumes of the scene.
	/// </summary>
	public class EntityVolumeManager {
		private static readonly EntityVolumeManager instance = new EntityVolumeManager();

		private readonly HashSet<EntityVolume> volumes = new HashSet<EntityVolume>();

		public static EntityVolumeManager Instance {
			get { return instance; }
		}

		public void Register(EntityVolume volume) {
			volumes.Add(volume);
		}

		public void DeRegister(EntityVolume volume) {
			volumes.Remove(volume);
		}

		/// <summary>
		/// Forgets the volumes of the last scene (before a new world is made).
		/// </summary>
		public void ResetScene() {
			volumes.Clear();
		}
	}
}
