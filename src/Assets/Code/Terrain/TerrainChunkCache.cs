/*
 * Stores terrain blocks in cubic chunks keyed by each chunk's lowest corner, and rounds every
 * position down to a multiple of ChunkSize so that negative coordinates land in the right chunk.
 * Reads never create chunks: a missing chunk reads as a default block, and its status reads as
 * Invalid. Writes and EnsureChunks create chunks on demand through the single GetOrAdd path in
 * Ensure. Only ChunkSize is serialized, so the chunk dictionary starts empty again after loading.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Assets.Code.Entities;

namespace Assets.Code.Terrain
{
    /// <summary>
    /// The terrain's blocks in cubic chunks of ChunkSize, keyed by the chunk's first coordinate.
    /// Chunks are made and read from the worker threads that generate and mesh the terrain.
    /// </summary>
    [Serializable]
    public class TerrainChunkCache
    {
        public int ChunkSize = Entity.CHUNK_SIZE;

        [NonSerialized]
        private ConcurrentDictionary<Coordinate, Chunk> chunks = new ConcurrentDictionary<Coordinate, Chunk>();

        private ConcurrentDictionary<Coordinate, Chunk> Chunks
        {
            get
            {
                // The field is skipped by serialization and is null after loading, so it is
                // recreated here; all access goes through this property for that reason.
                if (chunks == null)
                    chunks = new ConcurrentDictionary<Coordinate, Chunk>();
                return chunks;
            }
        }

        public Block this[Coordinate position]
        {
            get
            {
                Chunk chunk;
                if (!Chunks.TryGetValue(AlignToChunk(position), out chunk))
                    return default(Block);
                return chunk[position];
            }
            set
            {
                Ensure(AlignToChunk(position))[position] = value;
            }
        }

        public Chunk GetChunk(Coordinate position)
        {
            Chunk chunk;
            Chunks.TryGetValue(AlignToChunk(position), out chunk);
            return chunk;
        }

        public Coordinate[] GetChunkKeys()
        {
            return Chunks.Keys.ToArray();
        }

        public void EnsureChunks(Coordinate start, Coordinate end)
        {
            var first = AlignToChunk(start);
            // Steps from the aligned start while at or below the unaligned end, so the chunk
            // holding end is included; with ChunkSize 16, start 5 and end 20 visit chunks 0 and
            // 16.
            for (int x = first.X; x <= end.X; x += ChunkSize)
                for (int y = first.Y; y <= end.Y; y += ChunkSize)
                    for (int z = first.Z; z <= end.Z; z += ChunkSize)
                        Ensure(new Coordinate(x, y, z));
        }

        public bool CheckStatus(Coordinate position, out ChunkState state)
        {
            Chunk chunk;
            if (Chunks.TryGetValue(AlignToChunk(position), out chunk))
            {
                state = chunk.ChunkState;
                return true;
            }

            state = ChunkState.Invalid;
            return false;
        }

        public void SetStatus(Coordinate start, Coordinate end, ChunkState state)
        {
            var first = AlignToChunk(start);
            for (int x = first.X; x <= end.X; x += ChunkSize)
                for (int y = first.Y; y <= end.Y; y += ChunkSize)
                    for (int z = first.Z; z <= end.Z; z += ChunkSize)
                    {
                        Chunk chunk;
                        // Chunks that were never created are skipped rather than made.
                        if (Chunks.TryGetValue(new Coordinate(x, y, z), out chunk))
                            chunk.ChunkState = state;
                    }
        }

        public void Clear()
        {
            Chunks.Clear();
        }

        private Chunk Ensure(Coordinate chunkStart)
        {
            // GetOrAdd lets concurrent workers asking for the same key all get the one stored
            // chunk.
            return Chunks.GetOrAdd(chunkStart, c => new Chunk(c, ChunkSize));
        }

        private Coordinate AlignToChunk(Coordinate position)
        {
            return new Coordinate(Floor(position.X), Floor(position.Y), Floor(position.Z));
        }

        private int Floor(int value)
        {
            int r = value % ChunkSize;
            // C# remainder keeps the sign of value, so negative inputs need one more step down:
            // with 16, -1 gives r -1 and -1 + 1 - 16 = -16, while -16 gives r 0 and stays -16.
            return r < 0 ? value - r - ChunkSize : value - r;
        }
    }
}
