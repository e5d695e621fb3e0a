/*
 * Records changed blocks of an ITrackable entity, keyed by coordinate, with each block's ID and
 * one structural category. The category is picked with roof first, then wall, then floor. Init
 * gathers the dirt, grass and tilled dirt IDs, and the query methods treat changes to those IDs as
 * not player-made. GetChanges and SetChanges save and restore the records. ApplyChanges writes the
 * recorded IDs back into an entity, either everywhere or within a range.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Assets.Code.BlockData;
using Assets.Code.Library;
using Assets.Code.Utility;

using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.Entities {
	[Serializable]
	public class BlockTracker {
		[SerializeField]
		[JsonIgnore]
		private Dictionary<Coordinate, BlockChange> changedBlocks;

		[JsonIgnore]
		private HashSet<ushort> ignoredChangeIDs = new HashSet<ushort>();

		private void Check() {
			// Created on first use, because the field has no initializer and is skipped by JSON,
			// so it can be null.
			if (changedBlocks == null) changedBlocks = new Dictionary<Coordinate, BlockChange>();
		}

		public void TrackRange(CoordinateRange range, ITrackable entity, UpdateInfo info) {
			Check();

			var trackInfo = GetTrackedType(info);

			var it = new CubicIterator(range);
			foreach (var c in it) {
				BlockChange change;
				if (!changedBlocks.TryGetValue(c, out change)) {
					changedBlocks.Add(c, new BlockChange() {
						id = entity[c].ID,
						location = c,
						trackedType = trackInfo
					});
				} else {
					change.trackedType = trackInfo;
					// Tracking a coordinate again overwrites both its ID and its category with the
					// latest values.
					change.id = entity[c].ID;
				}
			}
		}

		private UpdateInfo GetTrackedType(UpdateInfo info) {
			// For example, Wall | Floor returns Wall, and flags holding none of the three return
			// None.
			if ((info & UpdateInfo.Roof) == UpdateInfo.Roof) return UpdateInfo.Roof;

			if ((info & UpdateInfo.Wall) == UpdateInfo.Wall) return UpdateInfo.Wall;

			if ((info & UpdateInfo.Floor) == UpdateInfo.Floor) return UpdateInfo.Floor;

			return UpdateInfo.None;
		}

		public void Init() {
			ignoredChangeIDs.Clear();

			Engine.BlockManager.GetBlocksOfCategory("Dirt", false)
				.Select(b => b.BlockID)
				.ForEach(b => ignoredChangeIDs.Add(b));

			Engine.BlockManager.GetBlocksOfCategory("Grass", false)
				.Select(b => b.BlockID)
				.ForEach(b => ignoredChangeIDs.Add(b));

			// Init clears the set first, so calling it again rebuilds the list rather than adding
			// to it.
			ignoredChangeIDs.Add(Engine.BlockManager.GetDefinition("Tilled Dirt", false).BlockID);
		}

		public bool IsPlayerChanged(Coordinate pos) {
			BlockChange bt;
			if (changedBlocks != null && changedBlocks.TryGetValue(pos, out bt)) {
				return !ignoredChangeIDs.Contains(bt.id);
			}
			return false;
		}

		public UpdateInfo GetPlayerChangedType(Coordinate pos) {
			BlockChange bt;
			if (changedBlocks != null && changedBlocks.TryGetValue(pos, out bt)) {
				if (ignoredChangeIDs.Contains(bt.id)) {
					return UpdateInfo.None;
				}
				return bt.trackedType;
			}
			return UpdateInfo.None;
		}

		public BlockChange[] GetChanges() {
			if (this.changedBlocks == null)
				return new BlockChange[] { };

			return this.changedBlocks.Values.ToArray();
		}

		public void SetChanges(BlockChange[] changes) {
			// The array replaces all current records, and ToDictionary throws if two changes share
			// a location.
			this.changedBlocks = changes.ToDictionary(c => c.location, c => c);
		}

		public bool ApplyChanges(CoordinateRange range, ITrackable entity) {
			bool changed = false;
			if (changedBlocks != null) {
				changedBlocks
					.Where(c => range.Contains(c.Key))
					.ToList()
					.ForEach(c => {
						entity[c.Key] = new Block(c.Value.id);
						changed = true;
					});
			}
			return changed;
		}

		public void ApplyChanges(ITrackable entity) {
			if (changedBlocks != null) {
				changedBlocks
					.ToList()
					.ForEach(c => {
						entity[c.Key] = new Block(c.Value.id);
					});
			}
		}

		public void Clear() {
			if (changedBlocks != null)
				changedBlocks.Clear();
		}
	}
}
