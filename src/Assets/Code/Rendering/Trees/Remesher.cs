/*
 * Rebuilds a voxel model's render meshes after single blocks have been cut out of it. Colour data
 * for each asset is parsed once and cached in a static dictionary that all instances share.
 * Removed block coordinates are kept in a serialized list and passed to a greedy mesher as
 * location filters. Remesh only flags the work and enables the component; the next Update starts a
 * coroutine that extracts the new meshes, parents them under the "Meshes" child and only then
 * destroys the previous "Mesh [Default]" objects. Blocks must be added with RemoveBlock before
 * Remesh is called for them to be left out.
 */
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Persistence;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using Code.Rendering;
using Newtonsoft.Json;
using Steamworks;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.Rendering.Trees
{
	public class Remesher : MonoBehaviour
	{
		/// <summary>
		/// Keyed by asset name and filled by ParseData on a cache miss, so every Remesher using the
		/// same asset reads one shared array.
		/// </summary>
		private static readonly Dictionary<string, Color[,,]> qubicleColourData = new Dictionary<string, Color[,,]>();
		/// <summary>
		/// Loaded by the first Awake and reused as the material for each regenerated mesh.
		/// </summary>
		private static Material defaultMaterial = null;

		[JsonIgnore]
		[SerializeField]
		private string qubicleAsset;

		[SerializeField]
		private List<Coordinate> removedBlocks = new List<Coordinate>();

		/// <summary>
		/// True until the first rebuild finishes; while set, replaced meshes lose only their
		/// GameObjects, not their MeshFilter or mesh asset.
		/// </summary>
		private bool originalMesh = true;
		private Color[,,] colourData = null;
		private Transform meshes = null;

		private const bool useThreading = false;

		/// <summary>
		/// doRemesh holds a pending request; remeshing is true while a DelayedRemesh coroutine
		/// runs, so Update keeps the request until that coroutine ends.
		/// </summary>
		private bool doRemesh = false;
		private bool remeshing = false;

		private void Awake()
		{
			if (defaultMaterial == null)
			{
				defaultMaterial = Resources.Load<Material>("VoxelVertexColour");
			}
		}

		[OnLateDeserialized]
		private void OnLateDeserialized(StreamingContext context)
		{
			// Calling Update directly starts the rebuild at once instead of waiting for the next
			// frame.
			if (removedBlocks.Count > 0)
			{
				Remesh();
				Update();
			}
		}

		private static Color[,,] ParseData(string qubicleAsset)
		{
			Color[,,] colourData;
			if (!qubicleColourData.TryGetValue(qubicleAsset, out colourData))
			{
				Vector3 s;
				Coordinate c;
				// Voxel data is parsed at scale 1; the size and coordinate outputs are discarded.
				MeshingHelper.ParseData(VoxelCache.GetData(qubicleAsset), 1, out colourData, out s, out c);
				qubicleColourData.Add(qubicleAsset, colourData);
			}
			return colourData;
		}

		public void Remesh()
		{
			if (colourData == null)
			{
				colourData = ParseData(qubicleAsset);
			}

			if (meshes == null)
			{
				// The true flag is passed to the child search; the result is cached for later
				// rebuilds.
				meshes = gameObject.FindChild("Meshes", true);
			}

			doRemesh = true;
			enabled = true;
		}

		private void Update()
		{
			// While a rebuild is running the request stays set and the component stays enabled, so
			// it is retried each frame until the coroutine ends.
			if (doRemesh && !remeshing)
			{
				doRemesh = false;
				DoMesh();
				// Disabling stops Update calls until the next Remesh; the coroutine keeps running
				// on a disabled component.
				enabled = false;
			}
		}

		private void DoMesh()
		{
			// Children are captured before new meshes are added, so only the meshes that existed
			// before this rebuild are removed.
			List<GameObject> oldMeshes = meshes.gameObject.GetAllChildren();
			GreedyMesh gm = new GreedyMesh(colourData);
			gm.AssignLocationFilters(removedBlocks);
			StartCoroutine(DelayedRemesh(gm, oldMeshes));
		}

		private IEnumerator DelayedRemesh(GreedyMesh gm, IEnumerable<GameObject> oldMeshes)
		{
			remeshing = true;
			yield return gm.DelayedExtract();
			if (meshes != null)
			{
				foreach (var mesh in gm.Meshes)
				{
					CreateMesh("Mesh [Default]", mesh.CreateMesh(), meshes.transform, defaultMaterial);
				}
				if (oldMeshes != null)
				{
					oldMeshes.ForEach(m =>
					{
						// Only objects named "Mesh [Default]" are removed; other children of
						// Meshes are left alone.
						if (m != null && m.name == "Mesh [Default]")
						{
							var mf = m.GetComponentInChildren<MeshFilter>();
							// Untracked before destruction so the renderer manager drops this
							// object.
							RendererManager.Instance.UnTrack(mf.gameObject);
							if (!originalMesh)
							{
								Destroy(mf.sharedMesh);
								Destroy(mf);
							}
							Destroy(m);
						}
					});
				}
			}
			originalMesh = false;
			remeshing = false;
		}

		private void CreateMesh(string meshName, Mesh mesh, Transform parent, Material mat)
		{
			// Takes a pooled object, resets its local transform under the parent, copies the
			// owner's tag and layer, and registers it with the renderer manager.
			var go = Engine.MeshPool.Instantiate(meshName);
			var filter = go.GetComponent<MeshFilter>();
			filter.sharedMesh = mesh;
			var renderer = go.GetComponent<MeshRenderer>();
			go.transform.SetParent(parent, false);
			go.transform.localPosition = Vector3.zero;
			go.transform.localRotation = Quaternion.identity;
			go.transform.localScale = Vector3.one;
			renderer.sharedMaterial = mat;
			go.tag = gameObject.tag;
			go.layer = gameObject.layer;
			RendererManager.Instance.Track(renderer.gameObject);
		}

		public void RemoveBlock(Coordinate location)
		{
			removedBlocks.Add(location);
		}

		/// <summary>
		/// Lazily yields each coordinate whose RGB lies within threshold Euclidean distance of the
		/// colour; alpha is ignored. Example: target (1,0,0) and voxel (0.9,0.1,0) differ by
		/// sqrt(0.01+0.01)≈0.141, so the voxel matches at threshold 0.15 but not at 0.1.
		/// </summary>
		public IEnumerable<Coordinate> GetBlocks(Color colour, float threshold)
		{
			if (colourData == null)
			{
				colourData = ParseData(qubicleAsset);
			}
			var maxX = colourData.GetLength(0);
			var maxY = colourData.GetLength(1);
			var maxZ = colourData.GetLength(2);
			for (var x = 0; x < maxX; x++)
			{
				for (var y = 0; y < maxY; y++)
				{
					for (var z = 0; z < maxZ; z++)
					{
						var c = colourData[x, y, z];
						if (IsWithinThreshold(c, colour, threshold))
							yield return new Coordinate(x, y, z);
					}
				}
			}
		}

		private static bool IsWithinThreshold(Color ca, Color cb, float t)
		{
			Vector3 a = new Vector3(ca.r, ca.g, ca.b);
			Vector3 b = new Vector3(cb.r, cb.g, cb.b);
			float d = (a - b).magnitude;
			return d <= t;
		}

		public bool IsEmpty(Coordinate pos)
		{
			if (colourData == null)
			{
				colourData = ParseData(qubicleAsset);
			}
			// Out-of-range positions count as empty; the short-circuit order means the array is
			// indexed only when all three axes are in bounds.
			return pos.X < 0 || pos.X >= colourData.GetLength(0) || pos.Y < 0 || pos.Y >= colourData.GetLength(1) || pos.Z < 0 || pos.Z >= colourData.GetLength(2) || IsEmptyColour(colourData[pos.X, pos.Y, pos.Z]);
		}

		private bool IsEmptyColour(Color c)
		{
			// Empty means all four channels are exactly zero; a black voxel with alpha above zero
			// is not empty.
			return c.r == 0 && c.b == 0 && c.g == 0 && c.a == 0;
		}
	}
}
