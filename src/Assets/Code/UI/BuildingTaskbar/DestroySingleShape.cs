/*
 * Removes the single block or object under the cursor and gives it back to the global inventory.
 * In Placing, Run snaps the preview to the hovered block and stores that cell in shapeRange. A
 * left click then calls UpdateTerrain, which runs ProcessDestroyAt on that cell. ProcessDestroyAt
 * is static, and the column, slab and wall tools also call it for each cell they remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Utility;
using Assets.Code.Entities;
using Assets.Code.Objects;
using Assets.Code.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Assets.Code.Forge;
using Assets.Code.Net;
using Code.Relationships;

namespace Assets.Code.UI.BuildingTaskbar
{
public class DestroySingleShape : ShapeController
{
	private const float INSIDE_HALF_BLOCK_ENTENT = 0.4f;
	/// <summary>
	/// These are the half extents for OverlapBoxNonAlloc, so the query box is 0.8 units on each
	/// side.
	/// </summary>
	private static readonly Vector3 InsideBlockSize = new Vector3(INSIDE_HALF_BLOCK_ENTENT, INSIDE_HALF_BLOCK_ENTENT, INSIDE_HALF_BLOCK_ENTENT);

	/// <summary>
	/// This buffer is shared by every ProcessDestroyAt call. Colliders beyond its 25 slots are not
	/// reported.
	/// </summary>
	private static Collider[] results = new Collider[25];

	public override void Run()
	{
		switch (State)
		{
			case ControllerState.Initialize:
				shapeInstance = Instantiate(shapePrefab);
				state = ControllerState.Placing;
				break;
			case ControllerState.Placing:
				if(EventSystem.current.IsPointerOverGameObject())
					shapeInstance.SetActive(false);
				else
				{
					shapeInstance.SetActive(true);
					Coordinate start;
					Coordinate direction;
					if(HelperMethods.GetBlockAtCursorCollider(out start, out direction, false, shapeInstance))
					{
						shapeInstance.transform.position = start.ToVector3() + HelperMethods.HalfVector3;
						shapeRange = new CoordinateRange(start, start);
					}
					// The click is handled even if the cursor hit nothing this frame, using
					// whatever shapeRange was last set.
					if(Input.GetMouseButtonDown(0))
					{
						Process();
						state = ControllerState.Completed;
					}
				}
				break;
		}
	}

	private void Process()
	{
		UpdateTerrain();
		Destroy(shapeInstance);
	}

	public static void ProcessDestroyAt(Coordinate c)
	{
		Vector3 v = c.ToVector3();
		int hits = Physics.OverlapBoxNonAlloc(v, InsideBlockSize, results);
		var reservers = BlockReserve.Instance.GetReservers(c).ToList();
		for(int i = 0; i < hits; ++i)
		{
			GameObject objectGameObject = HelperMethods.ColliderToGameObject(results[i]);
			Collider col = results[i];
			if(objectGameObject.layer == LayerMask.NameToLayer("Object"))
			{
				// An object is removed if it reserves c or its own position maps to c. Removing it
				// from reservers stops the later loop from destroying it twice.
				if(reservers.Contains(objectGameObject) || objectGameObject.transform.position.ToCoordinate() == c)
				{
					reservers.Remove(objectGameObject);
					DestroyObject(objectGameObject, col);
				}
			}
		}
		// Reservers whose colliders fell outside the overlap are still removed, with no collider
		// to destroy first.
		foreach(GameObject go in reservers)
		{
			if(go.layer == LayerMask.NameToLayer("Object"))
			{
				DestroyObject(go,null);
			}
		}
		if(Engine.InWorld(c))
		{
			if(!Engine.TerrainEntity[c].Empty)
			{
				// Outside the prefab editor, only blocks the tracker marks as player-changed can
				// be removed. The Y 0 layer is never removed.
				if(GameManager.GameMode == GameMode.PrefabEditor || Engine.TerrainEntity.BlockTracker.IsPlayerChanged(c))
				{
					if(c.Y != 0)
					{
						Engine.GlobalInventory.AddToInventory(new Item(Engine.TerrainEntity[c], 1));
						Engine.TerrainEntity[c] = new Block(BlockEnum.Empty);
						ModifyTerrain(c, BlockEnum.Empty);
					}
				}
			}
		}
	}

	// destroys object and returns it to inventory
	private static void DestroyObject(GameObject go, Collider collider)
	{
		var objectDetails = go.GetComponent<ObjectDetails>();
		if(objectDetails != null)
		{
			// An occupied cot is left in place.
			if(objectDetails.ObjectType == "Cot" && go.GetComponent<CotController>().HasBabby)
				return;

			string resultName;
			if(!objectDetails.IsPlaceable)
			{
				// A non-placeable object comes back as the first placeable prefab of its group.
				// First throws if the group has none.
				resultName = Engine.ObjectManager.GetGroupPrefabs(objectDetails.ObjectGroup).First(g => g.GetComponent<ObjectDetails>().IsPlaceable).GetComponent<ObjectDetails>().ObjectName;
			}
			else
			{
				resultName = objectDetails.ObjectName;
			}
			Engine.GlobalInventory.AddToInventory(new Item(Engine.BlockManager.CreateBlock(resultName), 1));
			if(collider != null)
				Destroy(collider);
			
			ForgeHelper.NetworkDestroy(go);
		}
	}


	protected override void UpdateTerrain()
	{
		ProcessDestroyAt(shapeRange.Start);
		FinishedModifying(shapeRange, UpdateInfo.Delta);
	}

}
}
