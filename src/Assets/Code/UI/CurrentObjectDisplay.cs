/*
 * Shows an icon and name for whatever is under the mouse cursor: a scene object with
 * ObjectDetails, or failing that the first non-empty terrain cell found along the camera ray.
 * Every tenth frame it refreshes, but only if the cursor has moved. Sprites are loaded from
 * Resources by name, and the panel hides when no sprite is found.
 */
using UnityEngine;
using UnityEngine.UI;
using Assets.Code.Utility;
using Assets.Code.Objects;

namespace Assets.Code.UI
{
	public class CurrentObjectDisplay : MonoBehaviour
	{
		private Image image;
		private Text text;

		// Use this for initialization
		void Start ()
		{
			text = GetComponentInChildren<Text>();
			image = GetComponent<Image>();
			// Hidden until the first lookup finds something to show.
			image.enabled = false;

		}

		private Vector3 lastPos;

		private int frameCount = 0;
		// Update is called once per frame
		void Update ()
		{
			frameCount++;
			if (frameCount >= 10)
			{
				frameCount = 0;
				// The squared distance is over 1 only when the cursor has moved more than one
				// pixel.
				if ((lastPos - Input.mousePosition).sqrMagnitude > 1)
				{
					lastPos = Input.mousePosition;
					GetInfo();
					
				}
	 
			}
		}

		void GetInfo()
		{
			GameObject o = HelperMethods.GetClosestObjectUnderCursor(false, false);

			if (o != null)
			{
				ObjectDetails details = o.GetComponent<ObjectDetails>();
				if (details != null)
				{
					image.sprite = Resources.Load<Sprite>(details.ObjectName);
					text.text = details.FriendlyName;

					// The panel hides whenever the sprite is missing, even if a name was found.
					ToggleVisibility(image.sprite != null);
				}
				else
				{
					ToggleVisibility(false);
				}
			}
			else
			{
				Ray ray = Controls.Instance.CurrentCamera.ScreenPointToRay(Input.mousePosition);

				var cellsOnRay = Picking.GetCellsOnRay(ray, 4000);

				var found = false;
				Coordinate selected = Coordinate.Zero;
				foreach (var cell in cellsOnRay)
				{
					if (!Engine.TerrainEntity[cell].Empty)
					{
						selected = cell;
						found = true;
						break;
					}

			
				}

				// When no cell is found, visibility is left as it was, so the previous display
				// stays.
				if (found)
				{
					var blockDefinition = Engine.BlockManager[Engine.TerrainEntity[selected].ID];
					if (blockDefinition != null)
					{
						string spriteName = blockDefinition.Name;
						string friendlyName = blockDefinition.FriendlyName;

						// All blocks in the Grass category share one sprite and label.
						if (blockDefinition.Category == "Grass")
						{
							spriteName = "Grass";
							friendlyName = "Grass";
						}

						image.sprite = Resources.Load<Sprite>(spriteName);
						text.text = friendlyName;

						ToggleVisibility(image.sprite != null);
					}
					else
					{
						ToggleVisibility(false);
					}
				}
			}
		}

		private void ToggleVisibility(bool visible)
		{
	        image.enabled = visible;
			text.enabled = visible;
		}
	}
}
