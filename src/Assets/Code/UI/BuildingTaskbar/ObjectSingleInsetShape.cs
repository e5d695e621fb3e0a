/*
 * Lets the player place or move one object so that it sits inside existing blocks instead of on
 * top of them. GetBlocks turns the preview's BoxCollider bounds into the block range the object
 * covers. ValidatePlaceholder accepts that range only if every block in it passes CanBeInsetOn.
 * CreateObject and FinalizeEditObject first empty the range into the global inventory: reserving
 * objects are returned by name and network-destroyed, and terrain blocks are taken. Only then do
 * they run the base create or move step.
 */
using Assets.Code.BlockData;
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
using BeardedManStudios.Network;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Code.UI.BuildingTaskbar
{
    public class ObjectSingleInsetShape : ObjectSingleShape
    {
        /// <summary>
        /// Nudge added on each axis to a bounds corner before rounding, so a face lying exactly on
        /// a block boundary is not counted as the neighbouring block; cmax is the same size with
        /// the opposite sign.
        /// </summary>
        private const float cmin = 0.01f;
        private const float cmax = -0.01f;

        /// <summary>
        /// Reusable buffer for the eight adjusted corners; each GetBlocks call overwrites all eight
        /// entries.
        /// </summary>
        Coordinate[] insetCorners = new Coordinate[8];

        public ObjectSingleInsetShape()
        {

        }

        /// <summary>
        /// Returns the hit block itself, not the neighbouring cell that the base adds dir to get,
        /// so the object takes the place of the block under the cursor.
        /// </summary>
        protected override Coordinate ComputePosition(Coordinate pos, Coordinate dir)
        {
            return pos;
        }

        protected override void CreateObject(Coordinate pos)
        {
            // The range is emptied before base.CreateObject sends the creation request. Each
            // cleared terrain block is reported with its own single-block FinishedModifying call.
            var blocks = GetBlocks();
            foreach (var index in blocks)
            {
                var gos = BlockReserve.Instance.GetReservers(index);
                foreach (var go in gos)
                {
                    // Only reservers that carry ObjectDetails are refunded and destroyed;
                    // reservers without it are left alone.
                    var objectDetails = go.GetComponent<ObjectDetails>();
                    if (objectDetails != null)
                    {
                        Engine.GlobalInventory.AddToInventory(objectDetails.ObjectName, 1);
                        ForgeHelper.NetworkDestroy(go);
                    }
                }
                var block = Engine.TerrainEntity[index];
                if (!block.Empty)
                {
                    Engine.GlobalInventory.AddToInventory(block, 1);
                    Engine.TerrainEntity[index] = default(Block);
                    Engine.TerrainEntity.FinishedModifying(index, index, UpdateInfo.Delta);
                }
            }
            base.CreateObject(pos);
        }

        protected override void FinalizeEditObject()
        {
            // Same clearing as in CreateObject, but the move of the edited object comes afterwards
            // through base.FinalizeEditObject.
            var blocks = GetBlocks();
            foreach (var index in blocks)
            {
                var gos = BlockReserve.Instance.GetReservers(index);
                foreach (var go in gos)
                {
                    var objectDetails = go.GetComponent<ObjectDetails>();
                    if (objectDetails != null)
                    {
                        Engine.GlobalInventory.AddToInventory(objectDetails.ObjectName, 1);
                        ForgeHelper.NetworkDestroy(go);
                    }
                }
                var block = Engine.TerrainEntity[index];
                if (!block.Empty)
                {
                    Engine.GlobalInventory.AddToInventory(block, 1);
                    Engine.TerrainEntity[index] = default(Block);
                    Engine.TerrainEntity.FinishedModifying(index, index, UpdateInfo.Delta);
                }
            }
            base.FinalizeEditObject();
        }

        private CubicIterator GetBlocks()
        {
            // The true flag includes inactive children, so this still finds the collider while the
            // preview is hidden over UI.
            var bc = shapeInstance.GetComponentInChildren<BoxCollider>(true);
            var corners = bc.bounds.GetCorners();
            // Each corner is moved back by half a block and nudged 0.01 inward, with a sign
            // pattern per corner, then rounded. Example: a face at x=4.0 becomes 4.0-0.5-0.01=3.49
            // instead of sitting exactly on 3.5.
            insetCorners[0] = (corners[0] - HelperMethods.HalfVector3 + new Vector3(cmin, cmin, cmin)).Rounder().ToCoordinate();
            insetCorners[1] = (corners[1] - HelperMethods.HalfVector3 + new Vector3(cmax, cmax, cmax)).Rounder().ToCoordinate();
            insetCorners[2] = (corners[2] - HelperMethods.HalfVector3 + new Vector3(cmin, cmin, cmax)).Rounder().ToCoordinate();
            insetCorners[3] = (corners[3] - HelperMethods.HalfVector3 + new Vector3(cmin, cmax, cmin)).Rounder().ToCoordinate();
            insetCorners[4] = (corners[4] - HelperMethods.HalfVector3 + new Vector3(cmax, cmin, cmin)).Rounder().ToCoordinate();
            insetCorners[5] = (corners[5] - HelperMethods.HalfVector3 + new Vector3(cmin, cmax, cmax)).Rounder().ToCoordinate();
            insetCorners[6] = (corners[6] - HelperMethods.HalfVector3 + new Vector3(cmax, cmin, cmax)).Rounder().ToCoordinate();
            insetCorners[7] = (corners[7] - HelperMethods.HalfVector3 + new Vector3(cmax, cmax, cmin)).Rounder().ToCoordinate();
            // Taking the min and max over all eight points makes the result independent of which
            // corner ended up where.
            Coordinate.GetMinMax(insetCorners, out var min, out var max);
            var range = new CubicIterator(min, max);
            return range;
        }

        protected override bool ValidatePlaceholder()
        {
            // An empty range leaves valid true; the loop stops at the first block that fails.
            var c = GetBlocks();
            bool valid = true;
            foreach (var cc in c)
            {
                if (!CanBeInsetOn(cc))
                {
                    valid = false;
                    break;
                }
            }
            return valid;
        }

        private bool CanBeInsetOn(Coordinate pos)
        {
            // Occupied terrain blocks the inset only when the tracker marks it as player-changed;
            // unchanged generated terrain may be overlapped.
            if (!Engine.TerrainEntity[pos].Empty)
            {
                var playerBlock = Engine.TerrainEntity.BlockTracker.GetPlayerChangedType(pos);
                if (playerBlock == PlayerChangedType.PlayerChanged) return false;
            }
            var gos = BlockReserve.Instance.GetReservers(pos);
            // The first reserver with ObjectDetails decides the outcome through this preview's
            // objectDetails; any later reservers at the same block are not consulted.
            foreach (var go in gos)
            {
                var obj = go.GetComponent<ObjectDetails>();
                if (obj != null)
                {
                    return objectDetails.CanBeInsetOn(obj.ObjectType);
                }
            }
            // Reached when no reserver has ObjectDetails, including when the block has no
            // reservers at all.
            return true;
        }
    }
}
