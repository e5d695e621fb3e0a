/*
 * Slowly spreads grass over dirt in a coroutine that OnEnable starts and that never ends. Each
 * pass waits until the scene and engine are ready, then ChooseChunk picks either a random terrain
 * chunk or the chunk under the cursor. GetExposedDirt scans down every column of that chunk for
 * dirt with air above. A queued dirt block turns into grass only if IsNeighbourGrass finds grass
 * beside it and IsExposedToSun finds nothing above it; its side neighbours then join the queue.
 * ConvertToGrass copies the variant through GetNeighbourGrass. One queued block is handled per
 * ProcessTime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Code.BlockData;
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.World
{
    public class GrassGrowController : MonoBehaviour
    {
        private ChunkManager chunkManager;

        /// <summary>
        /// Seconds waited after each queued block is examined; between chunk passes the wait is
        /// five times this, so 0.25 gives 1.25 seconds.
        /// </summary>
        public float ProcessTime = 0.25f;

        private void OnEnable()
        {
            // Cached once on enable; ChooseChunk reads its Chunks array on every pass.
            chunkManager = Engine.ChunkManager;
            StartCoroutine(IterateChunks());
        }

        private IEnumerator IterateChunks()
        {
            while (true)
            {
                // Checked again at the start of every pass, and polled once per frame while not
                // ready.
                while (!GameManager.SceneReady || !Engine.Valid)
                {
                    yield return null;
                }

                Coordinate chunkOffset;
				if (ChooseChunk(out chunkOffset)) 
				{
                    Coordinate startPos = chunkOffset;
                    Coordinate endPos = startPos + new Coordinate(Engine.TerrainEntity.ChunkSize - 1);

                    // Collapsing Y to the chunk's top row leaves one position per column;
                    // GetExposedDirt then walks each column downward from there.
                    startPos.Y = endPos.Y;

                    var blockQueue = new List<Coordinate>();

                    CubicIterator iter = new CubicIterator(startPos, endPos);

                    foreach (var pos in iter)
                    {
                        // Yields zero or one coordinate, the highest dirt in the column that has
                        // air above it.
                        Coordinate[] dirt = GetExposedDirt(pos);

                        Array.ForEach(dirt, d => blockQueue.Add(d));

                        // One frame per column keeps a chunk pass from stalling a single frame.
                        yield return null;

                        if (blockQueue.Count == 0)
                            continue;

                        do
                        {
                            // Picking a random index makes the spread order irregular. Conditions
                            // are checked again at pick time because a queued block may have
                            // changed since it was added, and a coordinate queued twice is only
                            // converted while it is still Dirt.
                            int blockIndex = HelperMethods.Random.Next(0, blockQueue.Count);
                            Coordinate blockCoord = blockQueue[blockIndex];
                            blockQueue.RemoveAt(blockIndex);

                            if (Engine.TerrainEntity[blockCoord].GetDefinition().Category == "Dirt" &&
                                IsNeighbourGrass(blockCoord) && IsExposedToSun(blockCoord))
                            {
                                BlockDefinition currentBlock = Engine.BlockManager[Engine.TerrainEntity[blockCoord].ID];

                                ConvertToGrass(blockCoord, currentBlock);

                                // The 3x3x3 box is not clipped to the chosen chunk, so grass can
                                // spread past its border while the queue drains.
                                var neighbours = new CubicIterator(blockCoord - Coordinate.One,
                                    blockCoord + Coordinate.One);

                                foreach (Coordinate neighbour in neighbours)
                                {
                                    Coordinate relative = neighbour - blockCoord;

                                    // Skipping only straight up and down still allows diagonal
                                    // neighbours one level higher or lower, so grass can climb or
                                    // descend single steps.
                                    if (relative == Directions.Up || relative == Directions.Down)
                                        continue;


                                    Block neighbourBlock = Engine.TerrainEntity[neighbour];

                                    if (neighbourBlock.Empty == false)
                                    {
                                        Block blockAbove = Engine.TerrainEntity[neighbour + Directions.Up];

                                        // A neighbour with a block on top is not a surface block
                                        // and is never queued.
                                        if (blockAbove.Empty == false)
                                            continue;

                                        BlockDefinition neighborBD = Engine.BlockManager[neighbourBlock.ID];

                                        //store the neighbour block coordinates

                                        if (neighborBD.Category == "Dirt")
                                            blockQueue.Add(neighbour);
                                    }
                                }
                            }

                            //WAIT for processTime
                            yield return new WaitForSeconds(ProcessTime);

                        } while (blockQueue.Count > 0);

                        // One more frame passes before the next column starts.
                        yield return null;
                    }
                }

				//WAIT for processTime * 5
				yield return new WaitForSeconds(ProcessTime * 5);
			        
            }
        }

        /// <summary>
        /// Walks every cell from just above the block up to TerrainHeight - 1, and any solid cell
        /// means shade. A block at or above TerrainHeight - 1 has no cells to check and counts as
        /// exposed.
        /// </summary>
        private bool IsExposedToSun(Coordinate coord)
        {
            bool sunExposed = true;

            for (int upCoord = coord.Y + 1; upCoord < GameManager.Instance.TerrainHeight; upCoord++)
            {
                Coordinate upPos = new Coordinate(coord.X, upCoord, coord.Z);

                if (Engine.TerrainEntity[upPos].Empty == false)
                {
                    sunExposed = false;
                    break;
                }
            }

            return sunExposed;
        }

        /// <summary>
        /// Uses the same neighbourhood as the spreading loop, the 3x3x3 box minus straight up and
        /// down, and returns on the first Grass category found.
        /// </summary>
        private bool IsNeighbourGrass(Coordinate dirtCoord)
        {
            CubicIterator iter = new CubicIterator(dirtCoord - Coordinate.One, dirtCoord + Coordinate.One);

            foreach (Coordinate neighbour in iter)
            {
                Coordinate relative = neighbour - dirtCoord;

                if (relative == Directions.Up || relative == Directions.Down)
                    continue;

                BlockDefinition neighbourBlock = Engine.BlockManager[Engine.TerrainEntity[neighbour].ID];

                if (neighbourBlock.Category == "Grass")
                    return true;
            }

            return false;
        }

        private Coordinate[] GetExposedDirt(Coordinate pos)
        {
            List<Coordinate> results = new List<Coordinate>();

            for (int yPos = pos.Y; yPos >= 0; yPos--)
            {
                Coordinate blockCoord = new Coordinate(pos.X, yPos, pos.Z);

                //Let's search for the top-most exposed dirt block, toward the bottom
                Block chunkBlock = Engine.TerrainEntity[blockCoord];

                // A solid block that is not dirt does not end the scan, so dirt lower down with an
                // air gap above it, such as a cave floor, can still be found.
                if (chunkBlock.Empty == false)
                {
                    Block blockAbove = Engine.TerrainEntity[blockCoord + Directions.Up];

                    if (blockAbove.Empty == false)
                        continue;

                    BlockDefinition blockDef = Engine.BlockManager[chunkBlock.ID];

                    if (blockDef.Category == "Dirt")
                    {
                        results.Add(blockCoord);
                        break;
                    }
                }
            }

            return results.ToArray();
        }

        /// <summary>
        /// Half the time this draws up to 100 random chunk indices looking for one with terrain and
        /// returns that chunk's terrain start. If no chunk exists or none is found, it returns
        /// false with a zero offset.
        /// </summary>
        private bool ChooseChunk(out Coordinate chunkOffset)
        { 
			if (HelperMethods.Random.Next(2) == 1) 
			{
                if (chunkManager.Chunks.Length > 0) {
                    int maxTries = 0;
                    ChunkInfo chunk;
                    bool chunkFound = false;

                    do {
                        int index = HelperMethods.Random.Next(chunkManager.Chunks.Length);
                        chunk = chunkManager.Chunks[index];

                        if (chunk.HasTerrain)
                            chunkFound = true;

                        ++maxTries;
                    } while (chunkFound == false && maxTries < 100);

                    if (maxTries < 100) {
                        chunkOffset = chunk.TerrainRange.Start;
                        return true;
                    }
                }

                chunkOffset = Coordinate.Zero;
                return false;
			}

			//or pick up the block the player is hovering over (0.5 chance)
			Coordinate blockAIM;
			Coordinate backtrack;
			// The other half uses the block under the cursor. Snapping it with AlignToStart gives
			// the chunk origin that the caller uses as the scan offset.
			if (HelperMethods.GetBlockAtCursorCollider(out blockAIM, out backtrack, true, new GameObject[0])) 
			{
				chunkOffset = Coordinate.AlignToStart(blockAIM, Engine.TerrainEntity.ChunkSize);
				return true;
			}

			chunkOffset = Coordinate.Zero;
			return false;
        }

        private void ConvertToGrass(Coordinate pos, BlockDefinition bd)
        {
            ChunkState chunkState;
            // The write happens only when the chunk's status can be read and is HasTerrain;
            // otherwise the call does nothing.
            if (Engine.TerrainEntity.CheckStatus(pos, out chunkState) == false ||
                chunkState != ChunkState.HasTerrain)
            {
                return;
            }

            Engine.TerrainEntity[pos] = GetNeighbourGrass(pos);
            
            // Equal start and end report a single-block delta update.
            Engine.TerrainEntity.FinishedModifying(pos, pos , UpdateInfo.Delta);
        }

        /// <summary>
        /// Copies the ID of the first grass neighbour so the spread keeps that grass variant. If
        /// none is left by now, it falls back to "Grass1".
        /// </summary>
        private Block GetNeighbourGrass(Coordinate dirtCoord)
        {
            CubicIterator iter = new CubicIterator(dirtCoord - Coordinate.One, dirtCoord + Coordinate.One);

            foreach (Coordinate neighbour in iter)
            {
                Coordinate relative = neighbour - dirtCoord;

                if (relative == Directions.Up || relative == Directions.Down)
                    continue;

                BlockDefinition neighbourBlock = Engine.BlockManager[Engine.TerrainEntity[neighbour].ID];

                if (neighbourBlock.Category == "Grass")
                    return new Block(neighbourBlock.BlockID);
            }

            return Engine.BlockManager.CreateBlock("Grass1");
        }
    }
}
