/*
 * Exercises voxel meshing and block bookkeeping. An Entity's meshes are expected to drop faces
 * hidden by a solid neighbour but keep faces against transparent blocks. GreedyMesh merges runs of
 * one colour and honours location filters, and a tree Remesher cuts chopped blocks out of a model
 * loaded from an in-memory Qubicle file. BlockReserve keeps a block reserved while any reserver
 * holds it, block definitions decide where the path fill can stand Kin, and the terrain greedy
 * mesher merges faces of one block kind only. Faces are read back through Play.Faces and
 * Play.HasFace.
 */
using System.IO;
using System.Linq;
using Assets.Code.Entities;
using Assets.Code.Rendering;
using Assets.Code.Rendering.Trees;
using Assets.Code.Utility;
using Code.Entities;
using Code.Rendering;
using Game.Tests.Building;
using Host;
using UnityEngine;
using Xunit;

namespace Game.Tests.Terrain
{
    /// <summary>Meshes of small voxel models and trees, block definitions and reservations.</summary>
    [Collection("Player")]
    public class ModelTests
    {
        /// <summary>
        /// These colours serve as voxel values in the model arrays, and GetBlocks below picks
        /// voxels by colour within a tolerance.
        /// </summary>
        static readonly Color Bark = new Color(0.4f, 0.2f, 0f, 1f);
        static readonly Color Leaf = new Color(0f, 0.6f, 0f, 1f);

        [Fact]
        public void DesignEntityIsMeshedWithoutHiddenFaces()
        {
            World.Editor();
            var design = new GameObject("Design").AddComponent<Entity>();
            design[new Coordinate(0, 0, 0)] = new Block(Play.Id("Brick1"));
            design[new Coordinate(1, 0, 0)] = new Block(Play.Id("Brick1"));

            design.CreateMeshes();

            var meshes = design.GetComponentsInChildren<MeshFilter>().Select(f => f.gameObject).ToList();
            // Two touching solid cubes have 12 faces, minus the 2 they share, which gives 10.
            Assert.Equal(10, meshes.Sum(m => Play.Faces(m.GetComponent<MeshFilter>().sharedMesh).Count));
            Assert.True(Play.HasFace(meshes, new Coordinate(1, 0, 0), Vector3.right));
            Assert.False(Play.HasFace(meshes, new Coordinate(0, 0, 0), Vector3.right));
        }

        [Fact]
        public void FacesShowAgainstTransparentBlocksAndGreedyMeshMergesOneColourOnly()
        {
            World.Editor();
            var design = new GameObject("Design").AddComponent<Entity>();
            design[new Coordinate(0, 0, 0)] = new Block(Play.Id("Brick1"));
            design[new Coordinate(1, 0, 0)] = new Block(Play.Id("Water"));
            // A second touching pair, at 31 and 32, checks that shared faces are culled between
            // these positions as well.
            design[new Coordinate(31, 0, 0)] = new Block(Play.Id("Brick1"));
            design[new Coordinate(32, 0, 0)] = new Block(Play.Id("Brick1"));
            design.CreateMeshes();
            var meshes = design.GetComponentsInChildren<MeshFilter>().Select(f => f.gameObject).ToList();
            Assert.True(Play.HasFace(meshes, new Coordinate(0, 0, 0), Vector3.right));
            // Water is transparent, so the brick keeps its right face, while the water gets no
            // face toward the brick.
            Assert.False(Play.HasFace(meshes, new Coordinate(1, 0, 0), Vector3.left));
            Assert.False(Play.HasFace(meshes, new Coordinate(31, 0, 0), Vector3.right));
            Assert.False(Play.HasFace(meshes, new Coordinate(32, 0, 0), Vector3.left));

            // This is a 3x1x1 bar made of two bark voxels followed by one leaf voxel.
            var bar = new Color[3, 1, 1];
            bar[0, 0, 0] = bar[1, 0, 0] = Bark;
            bar[2, 0, 0] = Leaf;
            var greedy = new GreedyMesh(bar);
            greedy.Extract();
            var quads = greedy.Meshes.Sum(m => m.Vertices.Count / 4);
            // The two bark voxels merge into one box of 6 quads and the leaf voxel gives 6 more,
            // but the bark and leaf faces that touch are hidden, so 12 minus 2 gives 10.
            Assert.Equal(10, quads);
            greedy = new GreedyMesh(bar);
            greedy.AssignLocationFilters(new[] { new Coordinate(2, 0, 0) });
            greedy.Extract();
            // With a location filter at the leaf voxel, the count falls to 6, one box's worth of
            // faces.
            Assert.Equal(6, greedy.Meshes.Sum(m => m.Vertices.Count / 4));
        }

        /// <summary>A Qubicle (.qb) model of one uncompressed RGBA matrix, as the tree assets are.</summary>
        static byte[] Qubicle(Color[,,] colours)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            // The fixed header words are followed by a single zero byte.
            foreach (var header in new uint[] { 257, 0, 1, 0, 0, 1 }) w.Write(header);
            w.Write((byte)0);
            // The three dimensions of the array are written first, then three zeros.
            foreach (var n in new[] { colours.GetLength(0), colours.GetLength(1), colours.GetLength(2), 0, 0, 0 }) w.Write(n);
            // Voxels are written with x varying fastest and z slowest, so a reader must walk them
            // in the same order.
            for (int z = 0; z < colours.GetLength(2); z++)
                for (int y = 0; y < colours.GetLength(1); y++)
                    for (int x = 0; x < colours.GetLength(0); x++)
                    {
                        var c = (Color32)colours[x, y, z];
                        // The channels are packed with red in the lowest byte and alpha in the
                        // highest.
                        w.Write((uint)(c.r | c.g << 8 | c.b << 16 | c.a << 24));
                    }
            return stream.ToArray();
        }

        [Fact]
        public void ChoppedWoodIsCutOutOfTheTreeMesh()
        {
            World.Editor();
            var model = new Color[1, 4, 1];
            model[0, 0, 0] = model[0, 1, 0] = model[0, 2, 0] = Bark;
            model[0, 3, 0] = Leaf;
            // The cache's data is swapped for a list holding only the generated model, under the
            // name the remesher is pointed at below.
            Wiring.Set(Engine.VoxelCache, "data", new System.Collections.Generic.List<DataItem> { new DataItem { Name = "TestTree", Data = Qubicle(model) } });
            Wiring.Set(Engine.VoxelCache, "dataLookup", null);
            var tree = new GameObject("Tree");
            var meshes = new GameObject("Meshes");
            meshes.transform.SetParent(tree.transform, false);
            // The remesher is expected to replace this placeholder mesh object, and the wait after
            // Remesh checks that it has been destroyed.
            var original = new GameObject("Mesh [Default]");
            original.transform.SetParent(meshes.transform, false);
            original.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            original.AddComponent<MeshRenderer>();
            var remesher = tree.AddComponent<Remesher>();
            Wiring.Set(remesher, "qubicleAsset", "TestTree");

            // A tolerance of 0.1 matches the three bark voxels and leaves out the leaf at the top.
            var wood = remesher.GetBlocks(Bark, 0.1f).ToList();
            Assert.Equal(new[] { new Coordinate(0, 0, 0), new Coordinate(0, 1, 0), new Coordinate(0, 2, 0) }, wood);
            remesher.RemoveBlock(new Coordinate(0, 1, 0));
            remesher.Remesh();
            // Remeshing finishes over later frames, so the test polls up to 50 times for the
            // placeholder to be gone.
            Assert.True(World.FastUntil(() => original == null, 50));

            var remeshed = meshes.GetComponentsInChildren<MeshFilter>().Select(f => f.gameObject).ToList();
            Assert.Single(remeshed);
            // With the middle block removed, the blocks below and above it now show faces into the
            // gap.
            Assert.True(Play.HasFace(remeshed, new Coordinate(0, 0, 0), Vector3.up));
            Assert.True(Play.HasFace(remeshed, new Coordinate(0, 2, 0), Vector3.down));
            // The removed block is still reported as not empty, while y 4 lies above the
            // four-voxel-high model and is empty.
            Assert.False(remesher.IsEmpty(new Coordinate(0, 1, 0)));
            Assert.True(remesher.IsEmpty(new Coordinate(0, 4, 0)));
        }

        [Fact]
        public void ReservedBlocksAreOccupiedUntilReleased()
        {
            World.Editor();
            var reserve = BlockReserve.Instance;
            var bench = new GameObject("Bench") { tag = "Table" };
            var at = World.Ground(2, 2);
            reserve.ReserveAt(at, bench, true);

            Assert.True(reserve.IsReserved(at));
            Assert.False(reserve.IsPathable(at));
            Assert.True(reserve.IsReservedByTag(at, "Table"));
            // The bench is the only reserver, and releasing it clears every reserved, impathable
            // and tag state of the block.
            Assert.Equal(new[] { bench }, reserve.GetReservers(at));

            reserve.ReleaseAll(bench, true);
            Assert.False(reserve.IsReserved(at));
            Assert.True(reserve.IsPathable(at));
            Assert.False(reserve.IsReservedByTag(at, "Table"));
        }

        [Fact]
        public void ABlockStaysReservedAndImpathableWhileAnyReserverHoldsIt()
        {
            World.Editor();
            var reserve = BlockReserve.Instance;
            var wall = new GameObject("Wall") { tag = "Door" };
            var kin = new GameObject("Worker") { tag = "Kin" };
            var at = World.Ground(2, 3);
            reserve.ReserveAt(at, wall, true);
            reserve.ReserveAt(at, kin, false);
            // The wall also holds the block above, so ReleaseAll must clear both positions.
            reserve.ReserveAt(at + Coordinate.Up, wall, true);

            // Releasing one of two reservers leaves the block reserved and impathable through the
            // other, and only the remaining reserver's tag is reported.
            reserve.ReleaseAt(at, kin, false);
            Assert.True(reserve.IsReserved(at));
            Assert.False(reserve.IsPathable(at));
            Assert.True(reserve.IsReservedByTag(at, "Door"));
            Assert.False(reserve.IsReservedByTag(at, "Kin"));

            // Held now with the last argument true, the Kin alone is expected to keep the block
            // impathable once the wall lets go.
            reserve.ReserveAt(at, kin, true);
            reserve.ReleaseAll(wall, true);
            Assert.False(reserve.IsPathable(at));
            Assert.True(reserve.IsPathable(at + Coordinate.Up));
            Assert.False(reserve.IsReserved(at + Coordinate.Up));
            Assert.Equal(new[] { kin }, reserve.GetReservers(at));
        }

        [Fact]
        public void BlockDefinitionsDecideWhatCanBeStoodOn()
        {
            World.Colony();
            // a brick and a water block laid in the ground: the path fill stands Kin on the brick, not on the water
            Coordinate onBrick = World.Ground(2, 2), onWater = World.Ground(-2, 2);
            foreach (var pair in new[] { new { At = onBrick, Name = "Brick1" }, new { At = onWater, Name = "Water" } })
            {
                // The block goes one below the standing spot, and FinishedModifying with Delta
                // reports the single-block edit.
                var block = pair.At + Coordinate.Down;
                Engine.TerrainEntity[block] = Engine.BlockManager.CreateBlock(pair.Name);
                Engine.TerrainEntity.FinishedModifying(block, block, UpdateInfo.Delta);
            }
            // This forces the path fill to finish now, so the PathIDs are set before the asserts;
            // per the asserts, 0 marks a spot Kin cannot stand on.
            Engine.PathFloodFillManager.ForceProcessAll();
            Assert.NotEqual(0, Engine.TerrainEntity[onBrick].PathID);
            Assert.Equal(0, Engine.TerrainEntity[onWater].PathID);
        }

        [Fact]
        public void GreedyTerrainMesherMergesFacesOfOneBlockKind()
        {
            World.Editor();
            var terrain = Engine.TerrainEntity;
            var y = 70;
            foreach (var x in new[] { 2, 3, 4 }) terrain[x, y, 2] = new Block(Play.Id("Brick1"));
            terrain[5, y, 2] = new Block(Play.Id("Brick2"));

            // The range covers x and z from 0 to 31 and y from 64 to 95, which includes the row at
            // y 70.
            var mesher = new TerrainColourGreedyMeshExtractor(new CoordinateRange(new Coordinate(0, 64, 0), new Coordinate(31, 95, 31)));
            mesher.Process();

            // Each quad's four vertices are averaged to its centre, so every merged face shows up
            // as a single point.
            var quads = mesher.TerrainBuffers.Values.SelectMany(b => b.Meshes).SelectMany(m => Enumerable.Range(0, m.Vertices.Count / 4).Select(i => (m.Vertices[4 * i] + m.Vertices[4 * i + 1] + m.Vertices[4 * i + 2] + m.Vertices[4 * i + 3]) / 4f)).ToList();
            // The three Brick1 tops at x 2 to 4 merge into one quad centred at 3.5, while the
            // Brick2 top stays separate at 5.5.
            Assert.Contains(new Vector3(3.5f, y + 1, 2.5f), quads);
            Assert.Contains(new Vector3(5.5f, y + 1, 2.5f), quads);
            // The Brick1 box has 6 faces and the Brick2 cube 6, minus the two faces where they
            // meet, giving 10.
            Assert.Equal(10, quads.Count);
        }
    }
}
