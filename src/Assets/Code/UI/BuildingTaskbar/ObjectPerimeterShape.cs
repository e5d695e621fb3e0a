/*
 * Places objects along the outline of a rectangle dragged out on one height level. Initialize
 * creates an empty parent under this controller and a placeholder that follows the cursor in
 * Placing. The first click destroys the placeholder and starts Dragging. While dragging, the
 * opposite corner follows the cursor at position's height. SpawnRequired keeps one highlighted
 * preview per perimeter cell in children, and Replace can swap these previews. A valid click moves
 * Run to Finalizing, which creates an object at each perimeter coordinate and destroys the preview
 * parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Commands;
using Assets.Code.Entities;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Utility;
using Assets.Code.Game;
using Assets.Code.Forge;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace Assets.Code.UI.BuildingTaskbar
{
public class ObjectPerimeterShape : ObjectSingleShape, IReplaceable
{
	// rotation, position inherited from ObjectSingleShape
	private Coordinate end;
	private GameObject placeHolderInstance;
	private Coordinate hit;
	private Coordinate dir;
	private Dictionary<Coordinate, GameObject> children = new Dictionary<Coordinate, GameObject>();

	public override void Run()
	{
		switch (state)
		{
			case ControllerState.Initialize:
				shapeInstance = new GameObject("Perimeter");
				shapeInstance.transform.SetParent(transform, false); //makes parent pivot the origin
				shapeInstance.transform.position = Vector3.zero;

				placeHolderInstance = SpawnObjectInstance();
				placeHolderInstance.transform.SetParent(transform, false);
				state = ControllerState.Placing;
				break;
			case ControllerState.Placing:
				if(EventSystem.current.IsPointerOverGameObject())
					shapeInstance.SetActive(false);
				else
				{
					shapeInstance.SetActive(true);
					if(HelperMethods.GetBlockAtCursorCollider(out hit, out dir, false, shapeInstance, placeHolderInstance))
					{
						position = ComputePosition(hit, dir);
						placeHolderInstance.transform.position = position.ToVector3();

						if(Input.GetMouseButtonDown(0))
						{
							Destroy(placeHolderInstance);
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
					end = HelperMethods.GetCoordinateAtY(position.Y);

					// If any perimeter cell holds terrain, the previews keep their last layout and
					// clicks are ignored.
					if(end != Coordinate.Zero && PerimeterEmpty())
					{
						SpawnRequired();
						bool valid = HaveResources();
						ValidateColour(shapeInstance, valid);
						if(valid && Input.GetMouseButtonDown(0))
						{
							state = ControllerState.Finalizing;
						}
					}	
				}
				break;
			case ControllerState.Finalizing:
				var ENUM = new CoordinateRange(position, end).GetPerimeter();
				ENUM.ForEach(CreateObject);
				//Clear old version of shape
				Destroy(shapeInstance);
				state = ControllerState.Completed;
				break;
		}
	}
	private bool HaveResources()
	{
		// One item of BlockID is needed for each coordinate that GetPerimeter yields.
		int count = new CoordinateRange(position, end).GetPerimeter().Count();
		return Engine.GlobalInventory.HasResources(new[] { new ResourceRequirement(BlockID, count) });
	}

	private bool PerimeterEmpty()
	{
		bool result = true;
		var coords = new CoordinateRange(position, end).GetPerimeter();
		foreach(var c in coords)
		{
			if(!Engine.TerrainEntity[c].Empty)
			{
				result = false;
				break;
			}
		}
		return result;
	}

	private void SpawnRequired()
	{
		var coords = new CoordinateRange(position, end).GetPerimeter();
		// The set spawns each coordinate once even if GetPerimeter repeats one. It also makes
		// lookups quick during the removal pass.
		var coordsSet = new HashSet<Coordinate>(coords);
		foreach(var c in coordsSet)
		{
			if(!children.ContainsKey(c))
			{
				var instance = SpawnObjectInstance();
				instance.transform.SetParent(shapeInstance.transform, false);
				instance.transform.position = c.ToVector3();
				instance.AddComponent<HighlightManager>().On(Color.yellow, "Highlight");
				var volumeControl = instance.GetComponent<EntityVolume>();
				if(volumeControl != null)
					volumeControl.enabled = false;
				children.Add(c, instance);
			}
		}
		foreach(var kvp in children.ToArray())
		{
			if(!coordsSet.Contains(kvp.Key))
			{
				// Stale previews are destroyed locally, not through ForgeHelper.NetworkDestroy as
				// in ObjectAutoColumnShape.
				Destroy(kvp.Value);
				children.Remove(kvp.Key);
			}
		}
	}

	/// <summary>
	/// Swaps the preview at pos for go, and only if pos already has a preview; other positions are
	/// ignored. go keeps its world position when reparented. It gets the SelectionChild tag, the
	/// same yellow highlight and a disabled EntityVolume.
	/// </summary>
	public void Replace(Coordinate pos, GameObject go)
	{
		GameObject old;
		if(children.TryGetValue(pos, out old))
		{
			children[pos] = go;
			Destroy(old);
			go.transform.SetParent(shapeInstance.transform, true);
			go.tag = "SelectionChild";
			go.AddComponent<HighlightManager>().On(Color.yellow, "Highlight");
			var volumeControl = go.GetComponent<EntityVolume>();
			if(volumeControl != null)
				volumeControl.enabled = false;
		}
	}
}
}
