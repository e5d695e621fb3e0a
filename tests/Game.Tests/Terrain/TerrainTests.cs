/*
 * Tests how terrain edits are stored, tracked and meshed. Edits sent through
 * NetworkedInstanceHelper land on the terrain and raise RegionUpdatedEvent. BlockTracker records
 * player edits by kind and puts them back after the terrain is overwritten.
 * TerrainOnDemandVoxelMeshExtractor meshes tagged edits into wall, floor or roof meshes and
 * untagged ones into the terrain meshes, with toggles that hide and show each group. Most asserts
 * poll with World.FastUntil because meshing follows an edit by some frames.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Entities;
using Assets.Code.Rendering;
using Assets.Code.Utility;
using Game.Tests.Building;
using Host;
using UnityEngine;
using Xunit;

namespace Game.Tests.Terrain
{
    [Collection("Player")]
    public class TerrainTests
    {
        static TerrainOnDemandVoxelMeshExtractor Extractor
        {
            // The extractor is looked up on each access, so it is always the one belonging to the
            // world the current test opened.
            get { return Object.FindObjectOfType<TerrainOnDemandVoxelMeshExtractor>(); }
        }

        static IEnumerable<GameObject> TerrainMeshes
        {
            // Inactive children are included through the true argument, and only objects whose
            // names start with Terrain are kept.
            get { return Wiring.Get<GameObject>(Extractor, "meshesGO").GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).Where(g => g.name.StartsWith("Terrain")); }
        }

        [Fact]
        public void EditsOnBothSidesOfZeroAreKeptApartAndReported()
        {
            World.Editor();
            var terrain = Engine.TerrainEntity;
            var updates = new List<Coordinate>();
            terrain.RegionUpdatedEvent += (start, end, entity, info) => updates.Add(start);
            var helper = Assets.Code.Forge.NetworkedInstanceHelper.Instance;
            // as the building toolbar's shapes edit: each block asked for, then the region finished
            var spots = new[] { Play.C(-1, Play.Floor, -1), Play.C(0, Play.Floor, 0), Play.C(-32, Play.Floor, 31), Play.C(31, Play.Floor, -32) };
            var ids = new[] { "Brick1", "Brick2", "Brick3", "Brick4" }.Select(Play.Id).ToArray();
            for (int i = 0; i < spots.Length; i++)
            {
                helper.RequestBlockChange(spots[i], ids[i]);
                helper.RequestFinished(new CoordinateRange(spots[i], spots[i]), UpdateInfo.Delta);
            }
            // One frame is expected to carry all four requests through.
            UnityPlayer.Frame(); // the requests reach the server through its RPCs

            for (int i = 0; i < spots.Length; i++) Assert.Equal(ids[i], terrain[spots[i]].ID);
            // There must be one event per finished region, in request order, each starting at its
            // single edited spot.
            Assert.Equal(spots, updates);
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void PlayerWallIsTrackedAndSurvivesRegeneration()
        {
            World.Editor();
            var terrain = Engine.TerrainEntity;
            var at = World.Ground(4, 4);
            Play.Build(UpdateInfo.Wall, Play.Id("Brick1"), at);
            Assert.Equal(UpdateInfo.Wall, terrain.BlockTracker.GetPlayerChangedType(at));
            Assert.True(terrain.BlockTracker.IsPlayerChanged(at));

            // Clearing the block directly stands in for regeneration; applying the tracked blocks
            // over the 3x3x3 range around it puts the brick back.
            terrain[at] = new Block(0);
            terrain.ApplyTrackedBlocks(new CoordinateRange(at - Coordinate.One, at + Coordinate.One));

            Assert.Equal(Play.Id("Brick1"), terrain[at].ID);
            Assert.Contains(terrain.BlockTracker.GetChanges(), c => c.location == at && c.trackedType == UpdateInfo.Wall);
        }

        [Fact]
        public void TrackedKindFollowsRoofWallFloorOrderAndIgnoresSoilAndGeneratedBlocks()
        {
            World.Editor();
            var terrain = Engine.TerrainEntity;
            var tracker = terrain.BlockTracker;
            var brick = Play.Id("Brick1");
            Coordinate a = World.Ground(1, 1), b = World.Ground(2, 1), c = World.Ground(3, 1), d = World.Ground(4, 1), e = World.Ground(5, 1), f = World.Ground(6, 1);

            // Given several flags, the tracker keeps roof over wall over floor, as blocks a, b and
            // c show.
            Play.Build(UpdateInfo.Wall | UpdateInfo.Roof | UpdateInfo.Floor, brick, a);
            Play.Build(UpdateInfo.Wall | UpdateInfo.Floor, brick, b);
            Play.Build(UpdateInfo.Floor, brick, c);
            // An edit with no flags still counts as a player change, with kind None.
            Play.Build(UpdateInfo.None, brick, d);
            // Per the asserts, dirt built as a floor is not tracked, and neither is block f, which
            // is set directly and finished with Source.
            Play.Build(UpdateInfo.Floor, Play.Id("Dirt3"), e);
            terrain[f] = new Block(brick);
            terrain.FinishedModifying(f, f, UpdateInfo.Source | UpdateInfo.Wall);

            Assert.Equal(UpdateInfo.Roof, tracker.GetPlayerChangedType(a));
            Assert.Equal(UpdateInfo.Wall, tracker.GetPlayerChangedType(b));
            Assert.Equal(UpdateInfo.Floor, tracker.GetPlayerChangedType(c));
            Assert.Equal(UpdateInfo.None, tracker.GetPlayerChangedType(d));
            Assert.True(tracker.IsPlayerChanged(d));
            Assert.Equal(UpdateInfo.None, tracker.GetPlayerChangedType(e));
            Assert.False(tracker.IsPlayerChanged(e));
            Assert.False(tracker.IsPlayerChanged(f));

            // A later edit of the same block replaces what was tracked.
            Play.Build(UpdateInfo.Roof, Play.Id("RoofTile1"), c);
            Assert.Equal(UpdateInfo.Roof, tracker.GetPlayerChangedType(c));
            // After the block is cleared, ApplyChanges restores the latest tracked block,
            // RoofTile1 rather than Brick1.
            terrain[c] = new Block(0);
            tracker.ApplyChanges(terrain);
            Assert.Equal(Play.Id("RoofTile1"), terrain[c].ID);
        }

        [Fact]
        public void WallEditIsMeshedIntoAWallMeshAndGroundStaysCovered()
        {
            World.Editor();
            var at = World.Ground(5, 5);
            Play.Build(UpdateInfo.Wall, Play.Id("Brick1"), at);

            // The wall's top face must appear in a wall mesh, while the block beneath keeps its
            // top face in the terrain mesh.
            Assert.True(World.FastUntil(() => Play.HasFace(Extractor.WallMeshes, at, Vector3.up)));
            Assert.True(Play.HasFace(Extractor.WallMeshes, at, Vector3.down));
            Assert.False(Play.HasFace(TerrainMeshes, at, Vector3.up));
            Assert.True(Play.HasFace(TerrainMeshes, at + Coordinate.Down, Vector3.up));
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void RemovedBlocksLeaveTheirMeshAndUntaggedEditsGoToTheTerrainMesh()
        {
            World.Editor();
            var wall = World.Ground(6, 6);
            var plain = World.Ground(9, 6);
            Play.Build(UpdateInfo.Wall, Play.Id("Brick1"), wall);
            Play.Build(UpdateInfo.None, Play.Id("Brick1"), plain);
            // The untagged brick goes to the terrain mesh and never to a wall mesh.
            Assert.True(World.FastUntil(() => Play.HasFace(Extractor.WallMeshes, wall, Vector3.up) && Play.HasFace(TerrainMeshes, plain, Vector3.up)));
            Assert.False(Play.HasFace(Extractor.WallMeshes, plain, Vector3.up));

            // Building id 0 removes the block, so its face leaves the wall mesh and the ground
            // beneath gets its top face back in the terrain mesh.
            Play.Build(UpdateInfo.Wall, 0, wall);
            Assert.True(World.FastUntil(() => !Play.HasFace(Extractor.WallMeshes, wall, Vector3.up)));
            Assert.True(World.FastUntil(() => Play.HasFace(TerrainMeshes, wall + Coordinate.Down, Vector3.up)));
        }

        [Fact]
        public void WallsCanBeHiddenAndShownAgain()
        {
            World.Editor();
            var at = World.Ground(5, 5);
            Play.Build(UpdateInfo.Wall, Play.Id("Brick1"), at);
            Assert.True(World.FastUntil(() => Play.HasFace(Extractor.WallMeshes, at, Vector3.up)));
            // Captured while shown, so the same renderers can be checked after each toggle;
            // destroyed and inactive mesh objects are skipped.
            var walls = Extractor.WallMeshes.Where(m => m != null && m.activeSelf).Select(m => m.GetComponent<MeshRenderer>()).ToList();

            World.Click("ToggleWalls");
            Assert.False(Engine.TerrainEntity.Walls);
            Assert.All(walls, r => Assert.False(r.enabled));
            // Hiding walls disables only the wall renderers, and active terrain meshes stay
            // enabled.
            Assert.All(TerrainMeshes.Where(m => m.activeSelf), m => Assert.True(m.GetComponent<MeshRenderer>().enabled));

            World.Click("ToggleWalls");
            Assert.True(Engine.TerrainEntity.Walls);
            Assert.All(walls, r => Assert.True(r.enabled));
        }

        [Fact]
        public void StructuresBuiltWhileHiddenStayHiddenUntilAllMeshesAreShown()
        {
            World.Editor();
            // Both toggles are pressed before building, so the new floor and roof meshes must come
            // up hidden.
            World.Click("ToggleFloors");
            World.Click("ToggleRoofs");
            var floor = World.Ground(3, 8);
            var roof = World.Ground(6, 8) + Coordinate.Up * 3;
            Play.Build(UpdateInfo.Floor, Play.Id("Brick1"), floor);
            Play.Build(UpdateInfo.Roof, Play.Id("RoofTile1"), roof);
            Assert.True(World.FastUntil(() => Play.HasFace(Extractor.FloorMeshes, floor, Vector3.up) && Play.HasFace(Extractor.RoofMeshes, roof, Vector3.up)));
            var hidden = Extractor.FloorMeshes.Concat(Extractor.RoofMeshes).Where(m => m != null && m.activeSelf).Select(m => m.GetComponent<MeshRenderer>()).ToList();
            Assert.All(hidden, r => Assert.False(r.enabled));

            // EnableAllMeshes sets all three visibility flags and re-enables the renderers that
            // were hidden earlier.
            Extractor.EnableAllMeshes();
            Assert.True(Engine.TerrainEntity.Floors && Engine.TerrainEntity.Roofs && Engine.TerrainEntity.Walls);
            Assert.All(hidden, r => Assert.True(r.enabled));
        }
    }
}
