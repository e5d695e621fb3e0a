/*
 * Tracks block reservations made by game objects and indexes them four ways: reservers per
 * location, locations per reserver, reserver tags per location, and reservers that block pathing
 * per location. Instance is set in Awake. Reserving, releasing and GetReservers run under a lock,
 * while the IsReserved, IsPathable and IsReservedByTag queries read without it. A pathing region
 * is queued for flood fill only when a location's impathable set changes between empty and
 * non-empty.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Assets.Code.Utility;

using UnityEngine;

namespace Assets.Code.Entities {
	/// <summary>
	/// tracker for blocks reserved by agents for construction
	/// </summary>
	public class BlockReserve : MonoBehaviour {
		private static BlockReserve instance;
		private readonly object locker = new object();
		private Dictionary<Coordinate, HashSet<GameObject>> reservedBlocks = new Dictionary<Coordinate, HashSet<GameObject>>();
		private Dictionary<GameObject, HashSet<Coordinate>> reservedByGameObject = new Dictionary<GameObject, HashSet<Coordinate>>();
		private Dictionary<Coordinate, HashSet<string>> reservedByTag = new Dictionary<Coordinate, HashSet<string>>();
		private Dictionary<Coordinate, HashSet<GameObject>> reservedByImpathable = new Dictionary<Coordinate, HashSet<GameObject>>(); //blocks reserved by items that stop pathing
		public static BlockReserve Instance {
			get { return instance; }
		}

		private void Awake() {
			instance = this;
		}

		public void ReserveAt(Coordinate loc, GameObject go, bool impathable) {
			lock (locker) {
				// track location
				HashSet<GameObject> c;
				if (!reservedBlocks.TryGetValue(loc, out c)) {
					c = new HashSet<GameObject>();
					reservedBlocks.Add(loc, c);
				}
				c.Add(go);

				if (impathable) {
					HashSet<GameObject> imp;
					if (!reservedByImpathable.TryGetValue(loc, out imp)) {
						imp = new HashSet<GameObject>();
						reservedByImpathable.Add(loc, imp);
					}
					var added = imp.Add(go);
					// Only the first impathable reserver changes whether the location is pathable,
					// so later reservers skip the re-flood.
					if (added && imp.Count == 1) {
						Engine.PathFloodFillManager.QueueRegion(loc, loc);
					}
				}

				// track info by game object
				HashSet<Coordinate> d;
				if (!reservedByGameObject.TryGetValue(go, out d)) {
					d = new HashSet<Coordinate>();
					reservedByGameObject.Add(go, d);
				}
				d.Add(loc);

				// track info by tag
				HashSet<string> e;
				if (!reservedByTag.TryGetValue(loc, out e)) {
					e = new HashSet<string>();
					reservedByTag.Add(loc, e);
				}
				// The tag set is a union over all reservers at this location, so two objects with
				// the same tag leave a single entry.
				e.Add(go.tag);
			}
		}

		/// <summary>
		/// releases a block location reserved by a game object, rebuilding pathfinding for it when it was impathable
		/// </summary>
		public void ReleaseAt(Coordinate loc, GameObject go, bool impathable) {
			lock (locker) {
				HashSet<GameObject> c;
				if (reservedBlocks.TryGetValue(loc, out c)) {
					c.Remove(go);

					// track by game object
					HashSet<Coordinate> d;
					if (reservedByGameObject.TryGetValue(go, out d)) {
						d.Remove(loc);
					}

					// track by tag
					HashSet<string> e;
					if (reservedByTag.TryGetValue(loc, out e)) {
						// The set is rebuilt from the remaining reservers because removing go's
						// tag directly would also drop it when another reserver shares that tag.
						e.Clear();
						foreach (var go1 in c) {
							// Destroyed Unity objects compare equal to null, so their tags are
							// left out.
							if (go1 != null)
								e.Add(go1.tag);
						}
					}

					// if pathfinding, track
					HashSet<GameObject> imp;
					if (impathable && reservedByImpathable.TryGetValue(loc, out imp)) {
						bool removed = imp.Remove(go);
						// Only the last impathable reserver leaving makes the location pathable
						// again, which is when the region is re-queued.
						if (removed && imp.Count == 0) {
							Engine.PathFloodFillManager.QueueRegion(loc, loc);
						}
					}
				}
			}
		}

		public void ReleaseAll(GameObject go, bool impathable) {
			lock (locker) {
				HashSet<Coordinate> c;
				if (reservedByGameObject.TryGetValue(go, out c)) {
					// The set is copied to an array because ReleaseAt removes from this same set
					// while it is being walked. The lock is re-entrant, so the nested ReleaseAt
					// calls do not deadlock.
					foreach (var loc in c.ToArray()) {
						ReleaseAt(loc, go, impathable);
					}
				}
			}
		}

		public bool IsReserved(Coordinate loc) {
			HashSet<GameObject> c;
			// A location whose reservers have all been released keeps an empty set, so the count
			// is checked as well.
			if (reservedBlocks.TryGetValue(loc, out c) && c.Count > 0) {
				return true;
			}
			return false;
		}

		public bool IsPathable(Coordinate loc) {
			HashSet<GameObject> imp;
			if (!reservedByImpathable.TryGetValue(loc, out imp) || imp.Count == 0) {
				return true;
			} else {
				return false;
			}
		}

		public bool IsReservedByTag(Coordinate loc, string tag) {
			HashSet<string> c;
			if (reservedByTag.TryGetValue(loc, out c) && c.Contains(tag))
				return true;
			return false;
		}

		public IEnumerable<GameObject> GetReservers(Coordinate loc) {
			lock (locker) {
				HashSet<GameObject> c;
				if (reservedBlocks.TryGetValue(loc, out c)) {
					// Returns a copy, so callers can iterate it while reservations keep changing.
					return c.ToArray();
				}
				return new GameObject[] { };
			}
		}
	}
}
