/*
 * Rebuilds the region IDs (PathID) stored on blocks inside a coordinate range. Process first
 * clears every non-zero ID in the range and has the manager remove those maps. It then scans for
 * standable cells without an ID and flood-fills each one under a fresh ID through neighbours that
 * pathValidator reports as walkable. When a fill meets a cell that carries a different ID, the
 * pair is passed to the manager's AddMap. The static PathMappingCompletedEvent fires with the
 * range at the end.
 */
using Assets.Code.BlockData;
using Assets.Code.Entities;
using Assets.Code.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Assets.Code.Pathfinding
{
    class PathFloodFill
    {
        private PathValidator pathValidator;
        private TerrainEntity entity;

        /// <summary>
        /// Zero means "no region", so AssignID refuses to write it.
        /// </summary>
        private ushort currentID;

        /// <summary>
        /// Frontier of the flood fill. AssignID adds to it, and ProcessQueue drains it.
        /// </summary>
        private Queue<Coordinate> pathQueue = new Queue<Coordinate>();

        /// <summary>
        /// Reads and writes inside the range go through this chunk; cells outside the range go
        /// through the terrain entity.
        /// </summary>
        private Chunk entityChunk;

        private PathFloodFillManager pathFFManager;

        private CoordinateRange range;

        public static event Action<CoordinateRange> PathMappingCompletedEvent;

        public PathFloodFill(CoordinateRange range, PathValidator pathValidator, TerrainEntity entity, PathFloodFillManager pm)
        {
            this.range = range;

            this.pathFFManager = pm;

            this.pathValidator = pathValidator;

            this.entity = entity;

            //Get entity chunk
            entityChunk = entity.GetChunk(range.Start);

            // Loads a one-cell margin around the range, matching how far AssignID looks past it.
            entity.EnsureChunks(range.Start - Coordinate.One, range.End + Coordinate.One);
        }

        public void Process()
        {
            pathQueue = new Queue<Coordinate>();

            currentID = pathFFManager.GetNewPathID();

            //Flood Fill
            CubicIterator c = new CubicIterator(range);

            // Collects each distinct ID found in the range so every old map is removed exactly
            // once.
            HashSet<ushort> toUpdate = new HashSet<ushort>();

            foreach (Coordinate loc in c)
            {
                Block b = this.GetBlock(loc);

                if (b.PathID == 0)
                {
                    continue;
                }

                if (!toUpdate.Contains(b.PathID))
                {
                    toUpdate.Add(b.PathID);
                }

                b.PathID = 0;
                this.SetBlock(loc, b);
            }

            foreach (ushort mapID in toUpdate)
            {
                pathFFManager.RemoveMap(mapID);
            }

            c = new CubicIterator(range);

            foreach (Coordinate loc in c)
            {
                // Cells at Y 0 are never used as fill seeds.
                if (loc.Y == 0)
                {
                    continue;
                }

                Block b = this.GetBlock(loc);

                if (b.PathID != 0)
                {
                    continue;
                }

                //At the bottom...
                Block bottom = loc.Y == range.Start.Y
                    ? entity[loc + Coordinate.Down] : GetBlock(loc + Coordinate.Down);

                // At the range's bottom layer, the block below lies outside the range and is read
                // from the entity. A seed that passes gets a full fill, after which a new ID is
                // drawn, so each connected group gets its own ID.
                if (OnCube(loc,b,bottom))
                {
                    this.AssignID(loc);
                    this.ProcessQueue();
                    currentID = pathFFManager.GetNewPathID();
                }
            }

            OnPathMappingComplete(range);
        }

        /// <summary>
        /// A cell can be stood in when it is empty, pathable and accepted by TopValid, and the
        /// block beneath is accepted by BottomValid or the cell below is reserved as a ladder.
        /// </summary>
        private static bool OnCube(Coordinate c, Block top, Block bottom)
        {
            if (top.Empty && BlockReserve.Instance.IsPathable(c) && Engine.BlockManager.TopValid(top.ID))
            {
                if (Engine.BlockManager.BottomValid(bottom.ID) || BlockReserve.Instance.IsReservedByTag(c + Coordinate.Down,"Ladder"))
                {
                    return true;
                }
            }

            return false;
        }

        private Block GetBlock(Coordinate c)
        {
            return this.entityChunk[c];
        }

        private void SetBlock(Coordinate c, Block b)
        {
            this.entityChunk[c] = b;
        }

        private static void OnPathMappingComplete(CoordinateRange range)
        {
            if (PathMappingCompletedEvent != null)
            {
                PathMappingCompletedEvent(range);
            }
        }

        /// <summary>
        /// Writes currentID into the cell, then enqueues each of the 26 surrounding cells that lies
        /// within the range grown by one and that WalkableMethod allows from this cell.
        /// </summary>
        private void AssignID(Coordinate coord)
        {
            if (currentID == 0)
            {
                throw new InvalidOperationException();
            }

            //Set the Block
            Block b;

            if (!Coordinate.Within(this.range.Start, this.range.End, coord))
            {
                b = entity[coord];

                b.PathID = currentID;

                entity[coord] = b;
            }
            else
            {
                b = this.GetBlock(coord);

                b.PathID = currentID;

                this.SetBlock(coord, b);
            }

            //Iterate through the surrounding locations
            CubicIterator c = new CubicIterator(-Coordinate.One, Coordinate.One);

            // The iterator spans offsets −1 to 1 on every axis; the zero offset is the cell itself
            // and is skipped.
            foreach (Coordinate loc in c)
            {
                if (loc == Coordinate.Zero)
                {
                    continue;
                }

                Coordinate check = coord + loc;
               
                //Check location in range and the stored validation function
                if (Coordinate.Within(this.range.Start - Coordinate.One, this.range.End + Coordinate.One, check) && pathValidator.WalkableMethod(coord, check))
                {
                    this.pathQueue.Enqueue(check);
                }
            }
        }

        /// <summary>
        /// For each queued cell: a different non-zero ID links the two maps through AddMap and
        /// stops there. The current ID means the cell is done, so duplicates in the queue are
        /// harmless. A zero cell inside the range is filled and its neighbours queued. A zero cell
        /// outside the range is dropped.
        /// </summary>
        private void ProcessQueue()
        {
            while (this.pathQueue.Count > 0)
            {
                Coordinate coord = this.pathQueue.Dequeue();

                ushort blockvalue;

                bool contains = Coordinate.Within(range.Start, range.End, coord);

                if (!contains)
                {
                    blockvalue = entity[coord].PathID;
                }
                else
                {
                    blockvalue = this.GetBlock(coord).PathID;
                }

                //Potential New Map!
                if (blockvalue != 0 && (blockvalue != currentID))
                {
                    //Id's for merging
                    this.pathFFManager.AddMap(blockvalue, currentID);

                    //Don't fill blocks that already have a mapid
                    continue;
                }
                else if (blockvalue == currentID) //already done this location...
                {
                    continue;
                }
                else if (contains)
                {
                    AssignID(coord);
                }

            }
        }
    }
}
