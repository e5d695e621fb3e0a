/*
 * Removes a flat rectangle of blocks and objects chosen with two clicks. The first click fixes
 * start on the hovered block and moves Run from Placing to Dragging. While dragging, the opposite
 * corner follows the cursor at start's height and the preview box stretches between the two
 * corners. The second click passes every cell in the range to DestroySingleShape.ProcessDestroyAt.
 */
using System.Linq;
using Assets.Code.Library;
using Assets.Code.Utility;
using Assets.Code.Game;
using Assets.Code.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Code.UI.BuildingTaskbar
{
public class DestroySlabShape : ShapeController
{
	private Coordinate start, hit, dir;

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
					if(HelperMethods.GetBlockAtCursorCollider(out hit, out dir, false, shapeInstance))
					{
						start = hit;
						shapeInstance.transform.position = start.ToVector3() + HelperMethods.HalfVector3;
						shapeRange = new CoordinateRange(start, start);
					}
					// This click counts even when the cursor missed, and start keeps its last hit.
					if(Input.GetMouseButtonDown(0))
					{
						state = ControllerState.Dragging;
					}
				}
				break;
			case ControllerState.Dragging:
				if(EventSystem.current.IsPointerOverGameObject())
					shapeInstance.SetActive(false);
				else
				{
					shapeInstance.SetActive(true);
					Coordinate end;
					end = HelperMethods.GetCoordinateAtY(start.Y);
					// Coordinate.Zero means there is no cursor position, so the preview freezes
					// and clicks are ignored that frame.
					if(end != Coordinate.Zero)
					{
						shapeRange = new CoordinateRange(start, end);
						Coordinate size = shapeRange.Size;
						shapeInstance.transform.localScale = size.ToVector3() + SCALE_OFFSET;
						Coordinate min = Coordinate.Min(start, end);
						shapeInstance.transform.position = min.ToVector3() + size.ToVector3()/2.0f;
						if(Input.GetMouseButtonDown(0))
						{							
							Process();
							state = ControllerState.Completed;
						}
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
	
	protected override void UpdateTerrain()
	{
		// The iterator walks from Min to Max whichever way the drag went.
		new CubicIterator(shapeRange.Min, shapeRange.Max).ForEach(DestroySingleShape.ProcessDestroyAt);
		FinishedModifying(shapeRange, UpdateInfo.Delta);
	}
}
}
