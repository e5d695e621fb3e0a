/*
 * Removes a straight wall of blocks and objects, wallHeight cells tall. The first click fixes
 * start on the hovered block. While dragging, the far end follows the cursor at start's height,
 * locked to the X or Z axis, and lifted by wallHeight minus one. The second click passes each cell
 * to DestroySingleShape.ProcessDestroyAt.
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
public class DestroyWallShape : ShapeController
{
	private Coordinate start, hit, dir;

	[SerializeField]
	private int wallHeight = 3;

	public override void Run()
	{
		switch (state)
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
						// Before dragging, the preview is a single column at the hit block.
						Coordinate end = start + new Coordinate(0, wallHeight - 1, 0);
						PlaceShape(end);
						if(Input.GetMouseButtonDown(0))
						{
							state = ControllerState.Dragging;
						}
					}
				}
				break;
			case ControllerState.Dragging:
				if(EventSystem.current.IsPointerOverGameObject())
					shapeInstance.SetActive(false);
				else
				{
					shapeInstance.SetActive(true);

					Coordinate end = HelperMethods.GetCoordinateAtY(start.Y);
					if(end != Coordinate.Zero)
					{
						Coordinate diff = end - start;
						// The wall snaps to the axis with the larger drag. Start (0,1,0) and
						// cursor (4,1,2) give end (4,1,0), which becomes (4,3,0) with wallHeight
						// 3. On a tie, X is locked and the wall follows Z.
						if(Mathf.Abs(diff.X) > Mathf.Abs(diff.Z))
						{
							end.Z = start.Z;
						}
						else
						{
							end.X = start.X;
						}

						end += new Coordinate(0, wallHeight - 1, 0);

						PlaceShape(end);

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

	/// <summary>
	/// Both states call this, so the preview always matches shapeRange.
	/// </summary>
	private void PlaceShape(Coordinate end)
	{
		shapeRange = new CoordinateRange(start, end);
		Coordinate size = shapeRange.Size;
		shapeInstance.transform.localScale = size.ToVector3() + SCALE_OFFSET;
		Coordinate min = Coordinate.Min(start, end);
		shapeInstance.transform.position = min.ToVector3() + size.ToVector3()/2.0f;
	}

	private void Process()
	{
		UpdateTerrain();
		Destroy(shapeInstance);
	}

	protected override void UpdateTerrain()
	{
		new CubicIterator(shapeRange.Min, shapeRange.Max).ForEach(DestroySingleShape.ProcessDestroyAt);
		FinishedModifying(shapeRange, UpdateInfo.Delta);
	}
}
}
