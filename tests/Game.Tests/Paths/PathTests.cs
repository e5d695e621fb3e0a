/*
 * Checks path finding over colony terrain. Flood fill gives walkable cells path IDs, and
 * IsPathable joins cells across different IDs. Terrain edits refresh those IDs, AStarSearch is
 * stepped by hand to a goal or to a fallback path, and walkers path and move over frames. Pillar
 * builds a cell nothing can reach and finishes the fill at once, and Walker wires its components
 * before enabling them. The last tests shove an idle Kin off its cell and check Path's test of a
 * changed box.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Entities;
using Assets.Code.Pathfinding;
using Assets.Code.Pathfinding.AStar;
using Assets.Code.Utility;
using Game.Tests.Work;
using UnityEngine;
using Xunit;

namespace Game.Tests.Paths
{
    [Collection("Player")]
    public class PathTests
    {
        /// <summary>A 4-block pillar on the ground at x, z: its top is a walkable cell nothing can climb to.</summary>
        static Coordinate Pillar(int x, int z)
        {
            // Ground is a walkable air cell, since the test below removes the cell under it as the
            // supporting block. The four blocks fill it and the three cells above, leaving ground
            // plus 4 up as the top.
            var ground = World.Ground(x, z);
            for (int i = 0; i < 4; i++)
                Engine.TerrainEntity[ground + Coordinate.Up * i] = Engine.BlockManager.CreateBlock("Dirt1");
            Engine.TerrainEntity.FinishedModifying(ground, ground + Coordinate.Up * 4, UpdateInfo.Delta);
            // ForceProcessAll runs the pending flood fill now, so path IDs are final when Pillar
            // returns.
            Engine.PathFloodFillManager.ForceProcessAll();
            return ground + Coordinate.Up * 4;
        }

        /// <summary>A walker as an animal prefab has it: waypoints, path validation, steering and the path finder.</summary>
        static GameObject Walker(Coordinate at)
        {
            var go = new GameObject("Walker");
            // The object stays inactive while the components are added and filled with references
            // to each other, so none starts half wired.
            go.SetActive(false);
            var added = new[] { typeof(ActionsTaken), typeof(WaypointManager), typeof(PathValidator), typeof(CharacterSteering), typeof(Pathfinder) }
                .Select(t => go.AddComponent(t)).ToList();
            added.ForEach(c => Host.Wiring.FillObject(c, added));
            go.transform.position = at.ToVector3();
            go.SetActive(true);
            // One frame lets the enabled components start before the walker is used.
            UnityPlayer.Frame();
            return go;
        }

        [Fact]
        public void FloodFillJoinsWalkableCellsAcrossChunks()
        {
            World.Colony();
            Coordinate west = World.Ground(-3, 4), east = World.Ground(3, 4);
            Assert.NotEqual(0, Engine.TerrainEntity[west].PathID);
            // West and east carry different nonzero IDs, yet IsPathable reports them connected.
            Assert.NotEqual(Engine.TerrainEntity[west].PathID, Engine.TerrainEntity[east].PathID);
            Assert.True(Pathfinder.IsPathable(west, east));
            Assert.False(Pathfinder.IsPathable(west, west + Coordinate.Up * 3));
        }

        [Fact]
        public void ChangedTerrainIsFilledAgain()
        {
            World.Colony();
            var above = World.Ground(1, -2);
            var mined = above + Coordinate.Down;
            // Removing the block beneath above takes away its support, and within 100 frames its
            // PathID must drop to 0.
            Engine.TerrainEntity[mined] = default(Block);
            Engine.TerrainEntity.FinishedModifying(mined, mined, UpdateInfo.Delta);
            Assert.True(World.Until(() => Engine.TerrainEntity[above].PathID == 0, 100));

            var top = Pillar(6, 6);
            Assert.NotEqual(0, Engine.TerrainEntity[top].PathID);
            // The top has a path ID of its own, but it cannot be reached from ground two cells
            // away.
            Assert.False(Pathfinder.IsPathable(World.Ground(8, 6), top));
            // The old ground cell now holds the pillar's lowest block, so its ID is 0.
            Assert.Equal(0, Engine.TerrainEntity[top - Coordinate.Up * 4].PathID);
        }

        [Fact]
        public void AStarFindsAStepByStepWalkablePath()
        {
            World.Colony();
            Coordinate start = World.Ground(-4, -4), goal = World.Ground(5, 3);
            var validator = Object.FindObjectOfType<PathValidator>();
            var search = new AStarSearch(validator.WalkableMethod);
            search.Setup(start, goal);
            while (!search.Completed) search.ProcessNext();

            Assert.True(search.FoundPath);
            // Path is stored from the goal back to the start.
            Assert.Equal(goal, search.Path.First());
            Assert.Equal(start, search.Path.Last());
            // Each pair is checked in walking order: from Path[i] to Path[i - 1], the next cell
            // toward the goal.
            for (int i = 1; i < search.Path.Count; i++)
                Assert.True(validator.WalkableMethod(search.Path[i], search.Path[i - 1]), "step " + i);
        }

        [Fact]
        public void UnreachableGoalEndsWithoutPath()
        {
            World.Colony();
            var top = Pillar(2, -6);
            var start = World.Ground(-2, -6);
            var validator = Object.FindObjectOfType<PathValidator>();
            var search = new AStarSearch(validator.WalkableMethod);
            search.Setup(start, top);
            // The cap of 200000 steps makes a search that never ends fail the Completed assertion
            // instead of hanging.
            for (int i = 0; i < 200000 && !search.Completed; i++) search.ProcessNext();
            Assert.True(search.Completed);
            Assert.False(search.FoundPath);
            Assert.DoesNotContain(top, search.Path);
            Assert.Equal(start, search.Path.Last()); // the fallback path leads from the start to a cell beside the pillar
            // For example, a fallback ending at ground level one cell beside the pillar is offset
            // (1, -4, 0) from the top, giving 1 + 16 = 17, or (1, -4, 1) diagonally, giving 18.
            Assert.InRange((search.Path[0] - top).LengthSquared(), 17, 18);

            var walker = Walker(start);
            walker.GetComponent<Pathfinder>().PathTo(top);
            UnityPlayer.Frames(20);
            // Through the Pathfinder the same unreachable goal yields no waypoints at all.
            Assert.Equal(0, walker.GetComponent<WaypointManager>().TotalTargets);
        }

        [Fact]
        public void NonKinPathsOverFramesThenWalksThere()
        {
            World.Colony();
            Coordinate start = World.Ground(-2, 2), goal = World.Ground(4, 2);
            var walker = Walker(start);
            var pathfinder = walker.GetComponent<Pathfinder>();
            var waypoints = walker.GetComponent<WaypointManager>();
            pathfinder.PathTo(goal);
            // The search spreads over frames: it is still running when PathTo returns and gets up
            // to 50 frames to finish.
            Assert.True(pathfinder.IsPathing);
            for (int i = 0; i < 50 && pathfinder.IsPathing; i++) UnityPlayer.Frame();
            Assert.Equal(goal.ToVector3(), waypoints.FinalDestination);

            for (int i = 0; i < 600 && !waypoints.Complete; i++) UnityPlayer.Frame();
            Assert.True(waypoints.Complete);
            Assert.Equal(goal, walker.transform.position.VectorMidPointRound().ToCoordinate());
        }

        [Fact]
        public void IdleKinInTheWayIsShovedAside()
        {
            World.Colony();
            var kin = Colony.Settle(1)[0];
            var steering = kin.GetComponent<CharacterSteering>();
            UnityPlayer.Frames(100);
            // Waits until the new Kin has finished its waypoints and stopped, so it stands idle on
            // one cell.
            Assert.True(World.Until(() => kin.WaypointManager.Complete && !steering.IsMoving, 600));
            var cell = kin.transform.position.VectorMidPointRound().ToCoordinate();
            var mask = HelperMethods.KinAndHighlightLayers;

            // With the Kin passed as the object to ignore, nothing is found; a cell three away is
            // empty; without the exclusion the Kin is reported in the way.
            Assert.False(Engine.DetectAndMoveObjectsInTheWay(cell, mask, kin.gameObject));
            Assert.False(Engine.DetectAndMoveObjectsInTheWay(cell + new Coordinate(3, 0, 0), mask));
            Assert.True(Engine.DetectAndMoveObjectsInTheWay(cell, mask));
            // Asked each tick, as a mine action asks until its block is clear (a flee may pick the Kin's own block).
            Assert.True(World.Until(() => !Engine.DetectAndMoveObjectsInTheWay(cell, mask), 600));
            Assert.NotEqual(cell, kin.transform.position.VectorMidPointRound().ToCoordinate());
        }

        [Fact]
        public void PathReportsChangesThatTouchIt()
        {
            var path = new Path(new Coordinate(0, 0, 0), new Coordinate(4, 1, 2));
            path.SetPath(new List<Coordinate> { new Coordinate(0, 0, 0), new Coordinate(2, 1, 1), new Coordinate(4, 1, 2) });
            // The box from (3,0,1) to (5,2,3) contains the end (4,1,2), while the box from (6,0,0)
            // to (8,2,2) contains none of the three cells.
            Assert.True(path.PathImpactedByChange(new Coordinate(3, 0, 1), new Coordinate(5, 2, 3)));
            Assert.False(path.PathImpactedByChange(new Coordinate(6, 0, 0), new Coordinate(8, 2, 2)));
        }
    }
}
