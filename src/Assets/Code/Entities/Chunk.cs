/*
 * A cube of blocks with the given edge size, placed at a world position, with a creation state and
 * inclusive start and end corners. The indexer turns world coordinates into local offsets by
 * subtracting the world position before it reads or writes the flat array.
 */
using Assets.Code.Library;
using Newtonsoft.Json;
using System;
using UnityEngine;

namespace Assets.Code.Entities {
	[Serializable]
	[JsonObject(MemberSerialization.OptIn)]
	public class Chunk {
		[SerializeField]
		[JsonProperty]
		private Coordinate worldPosition;

		[SerializeField]
		[JsonProperty]
		private FlatArray blocks;

		[SerializeField]
		[JsonProperty]
		private ChunkState chunkState;

		[SerializeField]
		[JsonProperty]
		private Coordinate start;

		[SerializeField]
		[JsonProperty]
		private Coordinate end;

		public Chunk(Coordinate worldPosition, int size) {
			this.worldPosition = worldPosition;
			Initialize(size);
		}

		public Coordinate WorldPosition {
			get { return this.worldPosition; }
		}

		public ChunkState ChunkState {
			get { return this.chunkState; }
			set { this.chunkState = value; }
		}

		public Coordinate Start {
			get { return this.start; }
			private set { this.start = value; }
		}

		public Coordinate End {
			get { return this.end; }
			private set { this.end = value; }
		}

		public Block this[Coordinate position] {
			get { return this.blocks[position - this.worldPosition]; }
			set { this.blocks[position - this.worldPosition] = value; }
		}

		public long CalcMemory() {
			// Counts four bytes for each block element.
			long length =
				blocks.Length * 4;

			return length;
		}

		private void Initialize(int size) {
			this.blocks = new FlatArray(size, size, size);

			this.chunkState = ChunkState.Created;

			Start = this.worldPosition;
			// End is inclusive: the last cell is the world position plus Coordinate(size) minus
			// One.
			End = this.worldPosition + new Coordinate(size) - Coordinate.One;
		}
	}
}
