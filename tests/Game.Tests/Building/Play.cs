using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.Utility;
using Host;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Tests.Building
{
    /// <summary>Helpers of the terrain, controls and building tests: the prefab-editor world, its ground and what the game logged.</summary>
    public static class Play
    {
        /// <summary>Errors and exceptions the game logged since the world started.</summary>
        public static readonly List<string> Errors = new List<string>();

        /// <summary>The prefab editor's small world, started from the menu as a player does.</summary>
        public static void Editor()
        {
            UnityPlayer.Reset();
            Errors.Clear();
            Application.logMessageReceived += (message, stack, type) =>
            {
                if (type == LogType.Error || type == LogType.Exception) Errors.Add(message + "\n" + stack);
            };
            Boot.Start();
            for (int i = 0; i < 500 && GameObject.Find("PrefabEditor") == null; i++) UnityPlayer.Frame();
            foreach (var b in Object.FindObjectsOfType<Button>())
                if (b.gameObject.name == "PrefabEditor") b.onClick.Invoke();
            Until(() => Object.FindObjectOfType<GameManager>() != null, 100);
            Until(() => GameManager.SceneReady && Engine.ChunkManager.Chunks.All(c => c.Ready), 3000);
        }

        /// <summary>Runs frames until the condition holds (at most max frames); returns whether it held.</summary>
        public static bool Until(System.Func<bool> condition, int max = 1500)
        {
            for (int i = 0; i < max; i++)
            {
                if (condition()) return true;
                UnityPlayer.Frame();
            }
            return condition();
        }

        /// <summary>The height of the top block of a column.</summary>
        public static int Ground(int x, int z)
        {
            for (int y = Engine.GameManager.TerrainHeight - 1; y > 0; y--)
                if (!Engine.TerrainEntity[x, y, z].Empty) return y;
            return 0;
        }

        /// <summary>The first empty block above the ground of a column.</summary>
        public static Coordinate Above(int x, int z)
        {
            return new Coordinate(x, Ground(x, z) + 1, z);
        }

        public static ushort Id(string name)
        {
            return Engine.BlockManager.GetDefinition(name).BlockID;
        }

        /// <summary>Sets blocks as a player's edit does: the blocks, then FinishedModifying with the kind of structure.</summary>
        public static void Build(UpdateInfo kind, ushort id, params Coordinate[] at)
        {
            foreach (var c in at)
            {
                Engine.TerrainEntity[c] = new Block(id);
                Engine.TerrainEntity.FinishedModifying(c, c, kind | UpdateInfo.Delta);
            }
        }

        public static T Get<T>(object target, string field)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return (T)f.GetValue(target);
            }
            throw new MissingFieldException(field);
        }

        public static void Set(object target, string field, object value)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) { f.SetValue(target, value); return; }
            }
            throw new MissingFieldException(field);
        }

        /// <summary>Whether one of the meshes has a face of the given block on its side facing the normal.</summary>
        public static bool HasFace(IEnumerable<GameObject> meshes, Coordinate block, Vector3 normal)
        {
            var centre = block.ToVector3() + new Vector3(0.5f, 0.5f, 0.5f) + normal * 0.5f;
            return meshes.Where(m => m != null && m.activeSelf).Any(go => Faces(go.GetComponent<MeshFilter>().sharedMesh)
                .Any(q => (q.Key - centre).sqrMagnitude < 0.01f && (q.Value - normal).sqrMagnitude < 0.01f));
        }

        /// <summary>The centres and normals of a mesh's quads (four vertices each).</summary>
        public static List<KeyValuePair<Vector3, Vector3>> Faces(Mesh mesh)
        {
            var v = mesh.vertices;
            var n = mesh.normals;
            var faces = new List<KeyValuePair<Vector3, Vector3>>();
            for (int i = 0; i + 3 < v.Length; i += 4)
                faces.Add(new KeyValuePair<Vector3, Vector3>((v[i] + v[i + 1] + v[i + 2] + v[i + 3]) / 4f, n[i]));
            return faces;
        }
    }

    public class MissingFieldException : System.Exception
    {
        public MissingFieldException(string field) : base("no field " + field) { }
    }
}
