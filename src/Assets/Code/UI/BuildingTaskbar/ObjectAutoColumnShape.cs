/*
 * Places a stack of objects from the chosen cell down to just above the first blocked cell below
 * it. Each Placing frame recomputes the top position, the ground-level bottom, the rotation from
 * the hit face and the preview children. The children dictionary keeps one preview object per
 * coordinate under an empty parent. A valid click moves Run to Finalizing, which calls the
 * inherited CreateObject for each cell between position and bottom and then destroys the preview
 * parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
	public class ObjectAutoColumnShape : ObjectSingleShape
	{
		// rotation, position inherited from ObjectSingleShape
		private Coordinate bottom;
		private Dictionary<Coordinate, GameObject> children = new Dictionary<Coordinate, GameObject>();
		/// <summary>
		/// This iterator is reused, and it is reset to a new range before each walk.
		/// </summary>
		private CubicIterator ci = new CubicIterator(CoordinateRange.Zero);
		public override void Run()
		{
			switch (state)
			{
				case ControllerState.Initialize:
					shapeInstance = new GameObject("AutoColumn");
					shapeInstance.transform.position = Vector3.zero;
					state = ControllerState.Placing;
					break;
				case ControllerState.Placing:
					if(EventSystem.current.IsPointerOverGameObject())
						shapeInstance.SetActive(false);
					else
					{
						shapeInstance.SetActive(true);

						Coordinate hit;
						Coordinate dir;
						if(HelperMethods.GetBlockAtCursorCollider(out hit, out dir, false, shapeInstance))
						{				
							position = ComputePosition(hit, dir);
							bottom = ComputeGroundLevel();
							// Only resources decide validity here, and the colour is updated
							// either way.
							bool valid = HaveResources(position, bottom);
							SpawnRequired();

							rotation = ComputeRotation(dir);
							RotateChildren();

							ValidateColour(shapeInstance, valid);
							if(valid && Input.GetMouseButtonDown(0))
							{
								state = ControllerState.Finalizing;
							}
						}
					}
					break;
				case ControllerState.Finalizing:
					Coordinate min = Coordinate.Min(position, bottom);
					Coordinate max = Coordinate.Max(position, bottom);
					ci.Reset(new CoordinateRange(min, max));
					ci.ForEach(CreateObject);
					//Clear old version of shape
					Destroy(shapeInstance);

					state = ControllerState.Completed;
					break;
			}
		}
		private void SpawnRequired()
		{
			Coordinate min = Coordinate.Min(position, bottom);
			Coordinate max = Coordinate.Max(position, bottom);
			// Adds a preview with its EntityVolume disabled for each cell in the span that does
			// not have one yet.
			ci.Reset(min, max);
			ci.ForEach((c) =>
				{
					if(!children.ContainsKey(c))
					{
						GameObject instance = SpawnObjectInstance();
						instance.transform.SetParent(shapeInstance.transform, false);
						instance.transform.position = c.ToVector3();
						var volumeControl = instance.GetComponent<EntityVolume>();
						if(volumeControl != null)
							volumeControl.enabled = false;
						children.Add(c, instance);
					}
				}
			);
			// Children outside the new span are removed over the network. Looping over a ToArray
			// copy lets entries be removed during the loop.
			var range = new CoordinateRange(position, bottom);
			foreach(var kvp in children.ToArray())
			{
				if(!range.Contains(kvp.Key))
				{
					ForgeHelper.NetworkDestroy(kvp.Value);
					children.Remove(kvp.Key);
				}
			}
		}

		private Coordinate ComputeGroundLevel()
		{
			Coordinate result = position;
			// Walks down while cells are empty and unreserved. With position Y 4 and a block at Y
			// 1, the result has Y 2. If position itself is occupied or reserved, position is
			// returned unchanged.
			for(int y = position.Y; y >= 0; --y)
			{
				Coordinate loc = new Coordinate(position.X, y, position.Z);
				if(Engine.TerrainEntity[loc].Empty && !BlockReserve.Instance.IsReserved(loc))
				{
					result = loc;
				}
				else
				{
					break;
				}
			}
			return result;
		}
		//convert wall normal direction to rotation value
		private int ComputeRotation(Coordinate dir)
		{
			// Any direction not matched below, including Backward, gives 0 degrees.
			int rotation = 0;
			if(dir == Coordinate.Left)
				rotation = 90;
			else if(dir == Coordinate.Right)
				rotation = 270;
			else if(dir == Coordinate.Forward)
				rotation = 180;
			else if(dir == Coordinate.Backward)
				rotation = 0;
			return rotation;
		}
		private void RotateChildren()
		{
			children.Values.ForEach(RotateChild);
		}
		private void RotateChild(GameObject child)
		{
			float currentRotation = child.FindRotationPoint().rotation.eulerAngles.y;
			// The child turns by the difference to the target. For example, current 90 and target
			// 270 turns it 180 degrees about the vertical axis through its position plus
			// HalfVector3.
			float change = rotation - currentRotation;
			if (change != 0f)
			{
				child.FindRotationPoint().RotateAround(child.transform.position + HelperMethods.HalfVector3, Vector3.up, change);
			}
		}
	}
}
