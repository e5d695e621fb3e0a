/*
 * Drives a build tool that adds or removes a vertical column of blocks at the cursor. Run steps
 * from Initialize, where the preview is spawned, to Placing, where each call moves the preview and
 * waits for a left click. Holding Control turns the same preview into a delete tool that passes
 * each cell to DestroySingleShape.ProcessDestroyAt. Otherwise UpdateTerrain fills the empty cells
 * and charges the inventory.
 */
using System.Linq;
using Assets.Code.Library;
using Assets.Code.Utility;
using Assets.Code.Game;
using Assets.Code.Entities;
using Assets.Code.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Code.UI.BuildingTaskbar
{
public class ColumnShape : ShapeController
{
	private Coordinate start, hit, dir;

	[SerializeField]
	private int columnHeight = 3;

	public override void Run()
	{
		switch (State)
		{
			case ControllerState.Initialize:
				shapeInstance = SpawnPrefab();
				state = ControllerState.Placing;
				break;
			case ControllerState.Placing:
				if(EventSystem.current.IsPointerOverGameObject())
					shapeInstance.SetActive(false);
				else
				{
					shapeInstance.SetActive(true);
					// Without a hit, the preview stays where it was and clicks are ignored.
					if(HelperMethods.GetBlockAtCursorCollider(out hit,out dir, false, shapeInstance))
					{
						//Destroy Column
						bool destroy = false;
						if(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
						{
							ToggleMeshTexture(shapeInstance, false);
							start = hit;
							destroy = true;
						}
						else
						{
							ToggleMeshTexture(shapeInstance, true);
							// Building starts in the empty cell next to the hit face. Deleting
							// starts in the hit block itself.
							start = hit + dir;
						}
						// The column grows upward from start: with columnHeight 3 and start
						// (5,1,5), end is (5,3,5).
						Coordinate end = start + new Coordinate(0, columnHeight - 1, 0);
						shapeRange = new CoordinateRange(start, end);
						shapeInstance.transform.localScale = shapeRange.Size.ToVector3() + SCALE_OFFSET;
						shapeInstance.transform.position = start.ToVector3() + shapeRange.Size.ToVector3() / 2.0f;

						bool valid = true;
						// Delete mode skips these checks, so valid stays true and the colour is
						// left unchanged.
						if(!destroy)
						{
							valid = 
								HaveResources(start, end) &&
								RangeEmpty(start, end);
							ValidateColour(shapeInstance, valid);
						}
						if(Input.GetMouseButtonDown(0))
						{
							if(destroy)
							{
								ProcessDelete();
								state = ControllerState.Completed;
							}
							else if(valid)
							{
								Process();
								state = ControllerState.Completed;
							}
						}
					}
				}
				break;
		}
	}

	private void ProcessDelete()
	{
		shapeRange.ForEach(DestroySingleShape.ProcessDestroyAt);
		FinishedModifying(shapeRange, UpdateInfo.Delta);
		Destroy(shapeInstance);
	}

	private void Process()
	{
		UpdateTerrain();
		Destroy(shapeInstance);
	}

	protected override void UpdateTerrain()
	{
		int used = 0;
		new CubicIterator(shapeRange.Min, shapeRange.Max).ForEach((c) =>
			{
				// Cells at Y 0 and occupied cells are skipped, so used counts only the blocks
				// actually placed.
				if(c.Y != 0)
				{
					if(Engine.TerrainEntity[c].Empty)
					{
						ModifyTerrain(c, BlockID);
						++used;
					}
				}
			}
		);
		// When nothing was placed, no items are taken and no update is sent.
		if(used > 0)
		{
			if(GameManager.GameMode != GameMode.PrefabEditor)
			{
				Engine.GlobalInventory.TakeItem(BlockID, used);
			}
			FinishedModifying(shapeRange, UpdateInfo.Delta | BuildMode);
		}
	}
}
}
