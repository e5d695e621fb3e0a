/*
 * Provides the common base for building-taskbar tools, each driven by repeated calls to its Run
 * state machine until state reaches Completed. It holds the block id, build mode, state and
 * preview instance, and offers helpers that subclasses combine. These include an inventory check
 * (skipped in the prefab editor), an emptiness check over a box, and preview material setup and
 * tinting. Terrain writes are applied directly when this instance is the network owner and sent as
 * requests otherwise. FinishedModifying follows the same owner rule, and callers run it once after
 * a batch of ModifyTerrain calls.
 */
using Assets.Code.BlockData;
using Assets.Code.Commands;
using Assets.Code.Commands.World;
using Assets.Code.Entities;
using Assets.Code.Forge;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Persistence;
using Assets.Code.TerrainGeneration;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Code.UI.BuildingTaskbar
{
    public abstract class ShapeController : MonoBehaviour
    {
        /// <summary>
        /// Added to a scaled preview so its faces sit slightly outside the blocks they cover.
        /// </summary>
        protected static readonly Vector3 SCALE_OFFSET = new Vector3(0.01f, 0.01f, 0.01f);
        
        /// <summary>
        /// Shared texture shown on previews in delete mode by ToggleMeshTexture.
        /// </summary>
        public static Texture2D DELETE_TEXTURE;
        [SerializeField]
        protected GameObject shapePrefab;
        protected ushort blockID;
        [SerializeField]
        BuildShape shape;
        [SerializeField]
        protected CoordinateRange shapeRange;
        [SerializeField]
        protected ControllerState state;
        [SerializeField]
        protected GameObject shapeInstance;

        /// <summary>
        /// One iterator reused by RangeEmpty, reset to the requested box on each call.
        /// </summary>
        CubicIterator rangeCI = new CubicIterator(CoordinateRange.Zero);

        private BuildMode buildMode;

        public BuildShape Shape => shape;
        public ushort BlockID => blockID;
        public ControllerState State => state;

        protected UpdateInfo BuildMode
        {
            get
            {
                // Maps the taskbar mode to terrain update flags; any other mode gives
                // UpdateInfo.None.
                switch (buildMode)
                {
                    case global::Assets.Code.UI.BuildingTaskbar.BuildMode.Floor: return UpdateInfo.Floor;
                    case global::Assets.Code.UI.BuildingTaskbar.BuildMode.Roof: return UpdateInfo.Roof;
                    case global::Assets.Code.UI.BuildingTaskbar.BuildMode.Wall: return UpdateInfo.Wall;
                    default: return UpdateInfo.None;
                }
            }
        }

        /// <summary>
        /// Stores the block and mode; ObjectSingleShape has its own Init overload for edit mode.
        /// </summary>
        public void Init(ushort blockID, BuildMode mode)
        {
            this.blockID = blockID;
            buildMode = mode;
        }

        public void Cancel()
        {
            Destroy(shapeInstance);
            state = ControllerState.Completed;
        }

        protected bool HaveResources(Coordinate start, Coordinate end)
        {
            if(Game.GameManager.GameMode != GameMode.PrefabEditor)
            {
                // The required count is the number of cells CoordinateRange.Volume reports for the
                // box, all of this one block.
                int num = CoordinateRange.Volume(start, end);
                var check = Engine.GlobalInventory.HasResources(new ResourceRequirement[] { new ResourceRequirement(BlockID, num) });
                return check;
            }
            else
            {
                return true;
            }
            
        }

        protected bool RangeEmpty(Coordinate start, Coordinate end)
        {
            // Ordering the corners first lets start and end be any two opposite corners.
            Coordinate min = Coordinate.Min(start, end);
            Coordinate max = Coordinate.Max(start, end);
            rangeCI.Reset(min, max);
            // All stops at the first failing cell. A cell counts as empty only if it is inside the
            // world, holds no terrain and has no reservation.
            return rangeCI.All(delegate (Coordinate c)
            {
                if (Engine.InWorld(c) && Engine.TerrainEntity[c].Empty)
                {
                    return !BlockReserve.Instance.IsReserved(c);
                }
                return false;
            });
        }

        protected virtual GameObject SpawnPrefab()
        {
            GameObject gameObject = Instantiate(shapePrefab);
            var bd = Engine.BlockManager[BlockID];
            Texture mainTexture = null;
            // Coloured blocks show a flat colour with no texture; other blocks show the material's
            // main texture.
            if(!bd.Coloured)
            {
                mainTexture = bd.Material.mainTexture;
            }
            var mat = bd.Material;
            (from mr in gameObject.GetComponentsInChildren<MeshRenderer>(true)
             select mr).ForEach(delegate (MeshRenderer mr)
             {
                 // Reading mr.material gives each renderer its own material copy, so these edits
                 // do not touch the prefab's shared material.
                 if (bd.Coloured)
                 {
                     mr.material.mainTexture = null;
                     mr.material.color = bd.Colour;
                 }
                 else
                 {
                     mr.material.mainTexture = mainTexture;
                 }
                 // The normal map is copied only when the block material has a _BumpMap property.
                 if (mat != null && mat.HasProperty("_BumpMap"))
                     mr.material.SetTexture("_BumpMap", mat.GetTexture("_BumpMap"));
             });
            var hm = gameObject.AddComponent<HighlightManager>();
            hm.On(Color.yellow, "Highlight");

            return gameObject;
        }

        protected void ValidateColour(GameObject go, bool valid)
        {
            var bd = Engine.BlockManager[BlockID];
            // Valid shows the block's colour, or white for textured blocks; invalid shows red.
            Color c = valid ? (bd.Coloured ? bd.Colour : Color.white) : Color.red;
            (from mr in go.GetComponentsInChildren<MeshRenderer>(true)
             select mr).ForEach(delegate (MeshRenderer mr)
             {
                 mr.material.color = c;
                 // _Tint is set as well for shaders that have it.
                 if (mr.material.HasProperty("_Tint"))
                     mr.material.SetColor("_Tint", c);
             });
        }

        protected void ToggleMeshTexture (GameObject go, bool normal)
        {
            var bd = Engine.BlockManager[BlockID];
            Texture mainTexture = null;
            if(!bd.Coloured)
            {
                mainTexture = bd.Material.mainTexture;
            }
            var mat = bd.Material;
            (from mr in go.GetComponentsInChildren<MeshRenderer>(true)
             select mr).ForEach(delegate (MeshRenderer mr)
             {
                // normal restores the block's own look; false switches to the delete look.
                if (normal)
                {
                   if (bd.Coloured)
                    {
                        mr.sharedMaterial.color = bd.Colour;
                        mr.sharedMaterial.mainTexture = null;
                    }
                    else
                    {
                        mr.sharedMaterial.mainTexture = mainTexture;
                        mr.sharedMaterial.color = Color.white;
                    }
                     if (mat != null && mat.HasProperty("_BumpMap"))
                         mr.material.SetTexture("_BumpMap", mat.GetTexture("_BumpMap"));
                }
                else
                {
                    // Delete look: the delete texture on white, with the normal map removed.
                    mr.sharedMaterial.mainTexture = DELETE_TEXTURE;
                    mr.sharedMaterial.color = Color.white;
                     if (mat != null && mat.HasProperty("_BumpMap"))
                         mr.material.SetTexture("_BumpMap", null);
                }
             });
        }

        protected static void ModifyTerrain(Coordinate loc, ushort blockID)
        {          
            // Grass-category blocks are swapped for the grass block the biome gives at this x and
            // z.
            if (Engine.BlockManager[blockID].Category == "Grass")
            {
                blockID = ComputeGrassID(loc);
            }
            // The owner writes locally and only inside the world; other peers send the change as a
            // request.
            if (NetworkedInstanceHelper.Instance.IsOwner)
            {
                if (Engine.InWorld(loc))
                {
                    Engine.TerrainEntity[loc] = new Block(blockID);
                }
            }
            else
            {
                NetworkedInstanceHelper.Instance.RequestBlockChange(loc, blockID);
            }
        }

        static ushort ComputeGrassID (Coordinate loc)
        {
            // Only X and Z feed the climate and block choice; Y plays no part.
            var climate = Engine.BiomeManager.ComputeClimate(loc.X, loc.Z);
            var grassBlock = BiomeTerrain.ComputeTerrainBlock(climate, loc.X, loc.Z);
            return grassBlock.ID;
        }

        protected static void FinishedModifying(CoordinateRange range, UpdateInfo info)
        {
            // Same owner split as ModifyTerrain; the range's Min and Max are passed to the terrain
            // update.
            if (NetworkedInstanceHelper.Instance.IsOwner)
            {
                Engine.TerrainEntity.FinishedModifying(range.Min, range.Max, info);
            }
            else
            {
                NetworkedInstanceHelper.Instance.RequestFinished(range, info);
            }
        }
        abstract public void Run();
        abstract protected void UpdateTerrain();
    }
}
