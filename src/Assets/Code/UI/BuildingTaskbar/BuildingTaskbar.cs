/*
 * A build-mode toolbar: while enabled it switches off status messages, the normal controls,
 * Selection2D and the chat window, and OnDisable turns the first three back on. Picking a tab
 * (wall, floor, roof, object) rebuilds the inventory icons from GlobalInventory through per-mode
 * name/category filters and the search box, then resets the shape buttons. Clicking an icon spawns
 * a Builder from a prefab with the current block, shape and mode. Each frame Update either runs
 * that builder, destroying it once Finished, or, with none, sphere-casts from the mouse to
 * highlight existing objects and open a clicked one for editing. lastBlockID remembers the chosen
 * block so a shape change can respawn the builder; it returns to 0 whenever the builder is torn
 * down.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.BlockData;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.UI.Selection;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using Code.Forge;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Code.UI.BuildingTaskbar
{
	public class BuildingTaskbar : MonoBehaviour
	{
		/// <summary>
		/// Used for all four colour channels of an object being edited, so with premultiplied alpha
		/// it shows as a dark, 20% opaque ghost.
		/// </summary>
		private const float OPACITY = 0.2f;

		#region Controls

		[Header("Controls")]
		[SerializeField] private Button walls;
		[SerializeField] private Button floors;
		[SerializeField] private Button roofs;
		[SerializeField] private Button objects;
		[SerializeField] private Transform inventoryParent;
		[SerializeField] private InputField search;
		[SerializeField] private RectTransform arrowRect;
		[Header("Settings")]
		[SerializeField] private float arrowSpeed = 5f;
		[SerializeField] private Button quitButton;
		[SerializeField] private GameObject taskBar;
		[SerializeField] private Button destroyButton;
		[SerializeField] private GameObject firstUseDialog;
		[SerializeField] private GameObject chatWindow;
		[SerializeField] private Scrollbar scrollbar;

		#endregion

		#region Cursors

		[Header("Cursors")]
		[SerializeField] private Texture2D moveCursor;

		#endregion

		#region Shape Icons

		[Header("BlockIcons")]
		[SerializeField] private GameObject blockIconsPanel;
		[SerializeField] private Button blockShape;
		[SerializeField] private Button columnShape;
		[SerializeField] private Button stripShape;
		[SerializeField] private Button wallShape;
		[SerializeField] private Button slabShape;
		[SerializeField] private Button wallLoopShape;


		[Header("ObjectIcons")]
		[SerializeField] private GameObject objectIconsPanel;
		[SerializeField] private Button objectSingleShape;
		[SerializeField] private Button objectSingleInsetShape;
		[SerializeField] private Button objectAutoColumnShape;
		[SerializeField] private Button objectPerimeterShape;

		#endregion

		#region Materials

		[Header("Materials")]
		[SerializeField] private Material cursorOverIconMaterial;
		[SerializeField] private Material normalIconMaterial;
		[SerializeField] private Material activeIconMaterial;
		[SerializeField] private Material nonInteractableIconMaterial;
		[SerializeField] private Texture2D deleteTexture;
		/// <summary>
		/// Defaults only; Start calls SetMode(BuildMode.Wall) and that sets both again.
		/// </summary>
		private BuildMode _buildMode = BuildMode.Wall;
		private BuildShape _buildShape = BuildShape.Wall;

		#endregion

		#region Helpers

		private Vector2 arrowTarget;
		/// <summary>
		/// Maps a block ID to its icon under inventoryParent; UpdateIcons diffs against this map so
		/// icons that are still valid are reused instead of recreated.
		/// </summary>
		private Dictionary<ushort, GameObject> inventoryIcons = new Dictionary<ushort, GameObject>();
		/// <summary>
		/// Filled by ConfigureShapeButton in Start, the destroy button included, so material resets
		/// can reach every shape button.
		/// </summary>
		private List<Button> shapeButtons = new List<Button>();

		#endregion

		#region Prefabs

		[Header("Prefabs")]
		[SerializeField] private GameObject inventoryIconPrefab;
		[SerializeField] private GameObject builderPrefab;

		#endregion

		#region Filters

		[Header("Filters")]
		[SerializeField] private string[] roofBlocks;
		[SerializeField] private string[] wallBlocks;
		[SerializeField] private string[] floorBlocks;
		/// <summary>
		/// Built from the inspector arrays in Start; allFilter is built in Awake, and only when
		/// AlwaysFiltered is assigned.
		/// </summary>
		private HashSet<string> roofFilter;
		private HashSet<string> wallFilter;
		private HashSet<string> floorFilter;
		private HashSet<string> allFilter;

		[SerializeField, Tooltip("Block names to filtered regardless of sub menu")]
		private string[] AlwaysFiltered;

		#endregion

		#region Rects

		private RectTransform wallsRect;
		private RectTransform floorsRect;
		private RectTransform roofsRect;
		private RectTransform objectsRect;

		#endregion

		#region Builders

		/// <summary>
		/// The single builder in play: SpawnBuilder, SpawnObjectEditor and SetMode each destroy the
		/// previous one before anything replaces it.
		/// </summary>
		[SerializeField] private Builder activeBuilder;
		private Button activeShapeButton;
		/// <summary>
		/// 0 means no block has been picked; SetShape only respawns from an idle state when this is
		/// non-zero.
		/// </summary>
		private ushort lastBlockID;

		#endregion

		#region Layers

		/// <summary>
		/// A bitmask for the sphere cast in Update, made by shifting 1 by each layer index (layer 8
		/// gives 256) and OR-ing; the other three are plain indices compared in ValidateHit.
		/// </summary>
		private int ObjectsAndHighlights;
		private int highlightLayer;
		private int objectLayer;
		private int kinLayer;

		#endregion

		#region Misc Helpers

		private ItemType currentItemType;
		/// <summary>
		/// Set by the inventory change handler and consumed in Update, so any number of
		/// notifications in one frame cause at most one icon rebuild.
		/// </summary>
		private bool refreshIcons;
		/// <summary>
		/// The object currently highlighted yellow under the mouse; it is switched off when the
		/// cursor moves to another object or to nothing, and in OnDisable.
		/// </summary>
		private GameObject lastHighlight;
		/// <summary>
		/// The object opened by EditObject; its meshes stay translucent until the builder finishes,
		/// quit cancels it, or the bar is disabled.
		/// </summary>
		private GameObject editingObject;

		#endregion

		private void Awake()
		{
			//	Disables filtered elements set in inspector
			if (AlwaysFiltered != null)
			{
				allFilter = new HashSet<string>(AlwaysFiltered);
			}
		}

		/// <summary>
		/// Hands input over to the build bar; OnDisable reverses most of it.
		/// </summary>
		private void OnEnable()
		{
			//	Disable state toast notifications
			StatusMessageManager.Instance.gameObject.SetActive(false);

			//	Disable the normal game selection manager if it exists
			if (Controls.Instance != null)
			{
				Controls.Instance.enabled = false;
			}

			//	Disable the normal game selection manager
			FindObjectOfType<Selection2D>().enabled = false;

			//	Pop menu for first use
			if (!PlayerPrefs.HasKey("BuildFirstTime"))
			{
				// The key is saved before the dialog is shown, so the dialog appears only on the
				// first enable while the PlayerPrefs entry exists.
				PlayerPrefs.SetInt("BuildFirstTime", 1);
				firstUseDialog.SetActive(true);
			}

			chatWindow.SetActive(false);
		}

		/// <summary>
		/// Tears down build state in one place: restores the edited object's look, returns Controls
		/// to normal input with movement, destroys any builder, clears the highlight, forgets the
		/// last block and resets the cursor.
		/// </summary>
		private void OnDisable()
		{
			StatusMessageManager.Instance.gameObject.SetActive(true);
			// Clearing the search means all icons show the next time the bar opens.
			search.text = string.Empty;

			if (editingObject != null)
			{
				SetOpacity(editingObject, false);
			}

			if (Controls.Instance != null)
			{
				Controls.Instance.enabled = true;
				Controls.Instance.InputMode = InputMode.Normal;
				Controls.Instance.DeselectHighlights();
				Controls.Instance.EnableMovement();
			}

			var selector = FindObjectOfType<Selection2D>();
			if (selector != null)
			{
				selector.enabled = true;
			}

			if (activeBuilder != null)
			{
				Destroy(activeBuilder.gameObject);
			}

			if (lastHighlight != null)
			{
				lastHighlight.GetOrAddComponent<HighlightManager>().Off();
			}

			lastBlockID = 0;
			Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
		}

		private void Start()
		{
			// The handler only marks the icons dirty; the rebuild itself happens in Update.
			GlobalInventory.PropertyNotification.OnPropertyChanged += (string pn) => { refreshIcons = true; };

			//	Configure filters from inspector lists
			wallFilter = new HashSet<string>(wallBlocks);
			roofFilter = new HashSet<string>(roofBlocks);
			floorFilter = new HashSet<string>(floorBlocks);

			ShapeController.DELETE_TEXTURE = deleteTexture;

			// Unity's layer numbers are turned into mask bits for Physics.SphereCast, which takes
			// a mask rather than indices.
			ObjectsAndHighlights = (1 << LayerMask.NameToLayer("Object")) | (1 << LayerMask.NameToLayer("Highlight")) | (1 << LayerMask.NameToLayer("Kin"));
			highlightLayer = LayerMask.NameToLayer("Highlight");
			objectLayer = LayerMask.NameToLayer("Object");
			kinLayer = LayerMask.NameToLayer("Kin");

			wallsRect = walls.GetComponent<RectTransform>();
			floorsRect = floors.GetComponent<RectTransform>();
			roofsRect = roofs.GetComponent<RectTransform>();
			objectsRect = objects.GetComponent<RectTransform>();
			// While the field has focus, typing disables movement; onEndEdit re-enables it. Every
			// change re-applies the search to the icons.
			search.onValueChanged.AddListener(searchText =>
			{
				if (search.isFocused)
				{
					Controls.Instance.DisableMovement();
				}
				RefreshFilter();
			});
			search.onEndEdit.AddListener(s => { Controls.Instance.EnableMovement(); });
			walls.onClick.AddListener(() => SetMode(BuildMode.Wall));

			floors.onClick.AddListener(() => SetMode(BuildMode.Floor));

			roofs.onClick.AddListener(() => SetMode(BuildMode.Roof));

			objects.onClick.AddListener(() => SetMode(BuildMode.Object));

			// Each shape button gets hover styling and a click handler; the destroy button is
			// registered with BuildShape.Destroy, which the click handler treats specially.
			ConfigureShapeButton(blockShape, BuildShape.Block);
			ConfigureShapeButton(columnShape, BuildShape.Column);
			ConfigureShapeButton(stripShape, BuildShape.Strip);
			ConfigureShapeButton(wallShape, BuildShape.Wall);
			ConfigureShapeButton(slabShape, BuildShape.Slab);
			ConfigureShapeButton(wallLoopShape, BuildShape.WallLoop);

			ConfigureShapeButton(objectSingleShape, BuildShape.ObjectSingle);
			ConfigureShapeButton(objectSingleInsetShape, BuildShape.ObjectSingleInset);
			ConfigureShapeButton(objectAutoColumnShape, BuildShape.ObjectAutoColumn);
			ConfigureShapeButton(objectPerimeterShape, BuildShape.ObjectPerimeter);

			ConfigureShapeButton(destroyButton, BuildShape.Destroy);

			// Runs after the filter sets and shape buttons are set up, since SetMode fills the
			// icon list through those filters and restyles every shape button.
			SetMode(BuildMode.Wall);

			// With no builder, quit closes the build bar and shows the normal taskbar; with one,
			// it only cancels the current builder (restoring an edited object), so leaving
			// mid-build takes two presses.
			quitButton.onClick.AddListener(() =>
			{
				if (activeBuilder == null)
				{
					gameObject.SetActive(false);
					taskBar.SetActive(true);
				}
				else
				{
					if (editingObject != null)
					{
						SetOpacity(editingObject, false);
					}
					Destroy(activeBuilder.gameObject);
					lastBlockID = 0;
				}
			});
		}

		/// <summary>
		/// Adds an EventTrigger for hover styling and a click handler. Hover shows
		/// cursorOverIconMaterial only on an interactable, non-active button, and exit puts back
		/// normalIconMaterial unless the button is active.
		/// </summary>
		private void ConfigureShapeButton(Button shapeButton, BuildShape shape)
		{
			shapeButtons.Add(shapeButton);
			var trigger = shapeButton.gameObject.AddComponent<EventTrigger>();

			var entry = new EventTrigger.Entry();
			entry.eventID = EventTriggerType.PointerEnter;
			entry.callback.AddListener((bed) =>
			{
				if (shapeButton.interactable && activeShapeButton != shapeButton)
				{
					shapeButton.image.material = cursorOverIconMaterial;
				}
			});
			trigger.triggers.Add(entry);

			entry = new EventTrigger.Entry();
			entry.eventID = EventTriggerType.PointerExit;
			entry.callback.AddListener((bed) =>
			{
				if (activeShapeButton != shapeButton)
				{
					shapeButton.image.material = normalIconMaterial;
				}
			});
			trigger.triggers.Add(entry);

			shapeButton.onClick.AddListener(() =>
			{
				if (shapeButton.interactable)
				{
					// Destroy does not go through SetShape: it picks a shape that suits the mode
					// (Slab for floor and roof, Wall for walls, ObjectSingle otherwise) and spawns
					// a builder with block ID 0, leaving lastBlockID unchanged.
					if (shape == BuildShape.Destroy)
					{
						_buildShape = _buildMode == BuildMode.Floor ? BuildShape.Slab : _buildMode == BuildMode.Wall ? BuildShape.Wall : _buildMode == BuildMode.Roof ? BuildShape.Slab : BuildShape.ObjectSingle;
						SpawnBuilder(0);
					}
					else
					{
						SetShape(shape);
					}

					shapeButton.image.material = activeIconMaterial;
					activeShapeButton = shapeButton;

					// Only the clicked button keeps activeIconMaterial; all the others are reset
					// to the normal material.
					shapeButtons.ForEach(s =>
					{
						if (s != activeShapeButton)
						{
							s.image.material = normalIconMaterial;
						}
					});
				}
			});
		}

		/// <summary>
		/// Records the shape, then either respawns or reshapes. A builder that has finished or
		/// holds block 0 is replaced by one for lastBlockID; a live one changes shape in place.
		/// With no builder, one is spawned only if a block was picked earlier. Example: after a
		/// Destroy click with lastBlockID 5, choosing Strip spawns a Strip builder for block 5.
		/// </summary>
		private void SetShape(BuildShape shape)
		{
			_buildShape = shape;

			if (activeBuilder != null)
			{
				if (activeBuilder.Finished || activeBuilder.BlockID == 0)
				{
					SpawnBuilder(lastBlockID);
				}
				else
				{
					activeBuilder.ChangeShape(shape);
				}
			}
			else if (lastBlockID != 0)
			{
				SpawnBuilder(lastBlockID);
			}
		}

		/// <summary>
		/// Switches tabs: refills the icons for the mode's item type, swaps the icon panels, moves
		/// the arrow and restyles the shape buttons, then throws away any builder and the last
		/// block so the new mode starts with nothing selected.
		/// </summary>
		private void SetMode(BuildMode mode)
		{
			search.text = string.Empty;
			_buildMode = mode;
			switch (_buildMode)
			{
				case BuildMode.Wall:
				case BuildMode.Floor:
				case BuildMode.Roof:
					PopulateMaterials(ItemType.Block);
					blockIconsPanel.SetActive(true);
					objectIconsPanel.SetActive(false);
					break;
				case BuildMode.Object:
					PopulateMaterials(ItemType.Constructable);
					blockIconsPanel.SetActive(false);
					objectIconsPanel.SetActive(true);
					break;
			}

			UpdateArrowTarget();
			ToggleShapeButtons();

			//	Delete the builder when mode changes
			if (activeBuilder != null)
			{
				Destroy(activeBuilder.gameObject);
				activeBuilder = null;
			}
			lastBlockID = 0;

			// With the builder gone and lastBlockID at 0, this only records ObjectSingle as the
			// shape for the next object spawn.
			if (mode == BuildMode.Object)
			{
				SetShape(BuildShape.ObjectSingle);
			}

			// Resets the scroll position of the freshly filled icon list.
			scrollbar.value = 1;
		}

		/// <summary>
		/// Disables every shape button except destroy, then, only if a builder exists, enables the
		/// ones that fit the mode, picks a default and applies it through SetShape. Floor and Roof
		/// get the same set (block, strip, slab) and default to Slab.
		/// </summary>
		private void ToggleShapeButtons()
		{
			blockShape.interactable = false;
			columnShape.interactable = false;
			stripShape.interactable = false;
			wallShape.interactable = false;
			slabShape.interactable = false;
			wallLoopShape.interactable = false;
			destroyButton.interactable = true;

			objectPerimeterShape.interactable = false;
			objectSingleInsetShape.interactable = false;
			objectSingleShape.interactable = false;
			objectAutoColumnShape.interactable = false;

			if (activeBuilder != null)
			{
				switch (_buildMode)
				{
					case BuildMode.Wall:
						wallShape.interactable = true;
						blockShape.interactable = true;
						columnShape.interactable = true;
						stripShape.interactable = true;
						wallLoopShape.interactable = true;
						activeShapeButton = wallShape;
						SetShape(BuildShape.Wall);
						break;
					case BuildMode.Floor:
						blockShape.interactable = true;
						stripShape.interactable = true;
						slabShape.interactable = true;
						activeShapeButton = slabShape;
						SetShape(BuildShape.Slab);
						break;
					case BuildMode.Roof:
						blockShape.interactable = true;
						stripShape.interactable = true;
						slabShape.interactable = true;
						activeShapeButton = slabShape;
						SetShape(BuildShape.Slab);
						break;
					case BuildMode.Object:
						// The object's prefab decides which placement buttons are allowed. If no
						// prefab is found they stay disabled and the active button is left as it
						// was.
						var prefab = Engine.ObjectManager.GetPrefab(new Block(activeBuilder.BlockID));
						if (prefab != null)
						{
							var details = prefab.GetComponent<ObjectDetails>();

							objectPerimeterShape.interactable = details.PlacementStyles.Any(s => s == PlacementStyle.Perimeter);
							objectSingleShape.interactable = true;
							objectSingleInsetShape.interactable = details.PlacementStyles.Any(s => s == PlacementStyle.SingleInset);
							objectAutoColumnShape.interactable = details.PlacementStyles.Any(s => s == PlacementStyle.AutoColumn);

							// The default is the first style allowed, in the order Perimeter,
							// SingleInset, AutoColumn, then Single. A prefab allowing SingleInset
							// and AutoColumn starts on SingleInset.
							activeShapeButton = objectPerimeterShape.interactable ? objectPerimeterShape : objectSingleInsetShape.interactable ? objectSingleInsetShape : objectAutoColumnShape.interactable ? objectAutoColumnShape : objectSingleShape;

							SetShape(objectPerimeterShape.interactable ? BuildShape.ObjectPerimeter : objectSingleInsetShape.interactable ? BuildShape.ObjectSingleInset : objectAutoColumnShape.interactable ? BuildShape.ObjectAutoColumn : BuildShape.ObjectSingle);
						}
						break;
				}
			}

			// Re-applies materials now that interactable and active state are final.
			shapeButtons.ForEach(ConfigureShapeButtonMaterial);
		}

		/// <summary>
		/// Three states: disabled buttons get the non-interactable material, the active one the
		/// active material, and the rest the normal one.
		/// </summary>
		private void ConfigureShapeButtonMaterial(Button shapeButton)
		{
			if (shapeButton.interactable)
			{
				if (activeShapeButton == shapeButton)
				{
					shapeButton.image.material = activeIconMaterial;
				}
				else
				{
					shapeButton.image.material = normalIconMaterial;
				}
			}
			else
			{
				shapeButton.image.material = nonInteractableIconMaterial;
			}
		}

		/// <summary>
		/// The arrow aims at the selected tab, raised by half its own height. x stays at the
		/// arrow's current x, so it only slides vertically: tab at (10, -40) with arrow height 20
		/// gives target y -30.
		/// </summary>
		private void UpdateArrowTarget()
		{
			arrowTarget = _buildMode == BuildMode.Floor ? floorsRect.anchoredPosition :
							  _buildMode == BuildMode.Roof ? roofsRect.anchoredPosition :
							  _buildMode == BuildMode.Wall ? wallsRect.anchoredPosition :
							  objectsRect.anchoredPosition;

			arrowTarget += new Vector2(0, arrowRect.sizeDelta.y / 2);
			arrowTarget.x = arrowRect.anchoredPosition.x;
		}

		/// <summary>
		/// Destroys all icons and empties the map so UpdateIcons recreates them from scratch; the
		/// item type is kept for the dirty-flag refreshes in Update.
		/// </summary>
		private void PopulateMaterials(ItemType itemType)
		{
			inventoryParent.gameObject.DestroyChildren();
			inventoryIcons.Clear();
			currentItemType = itemType;
			UpdateIcons(itemType);
		}

		/// <summary>
		/// Reads the items, filters them for the mode, removes icons no longer wanted, creates or
		/// updates the rest, then re-applies the search.
		/// </summary>
		private void UpdateIcons(ItemType itemType)
		{
			Item[] items;
			if (itemType == ItemType.Block)
			{
				// Blocks come from the whole inventory map; other item types come from PeekItems.
				items = GlobalInventory.Inventory.Select(i => new Item(i.Key, i.Value)).ToArray();
			}
			else
			{
				items = GlobalInventory.PeekItems(itemType).ToArray();
			}

			// Object mode has no build filter, so every constructable passes.
			var buildFilter =
				_buildMode == BuildMode.Wall ? wallFilter :
				_buildMode == BuildMode.Floor ? floorFilter :
				_buildMode == BuildMode.Roof ? roofFilter :
				null;

			// A block in AlwaysFiltered is hidden; one whose name or category is in this mode's
			// set is shown; any other block shows only if neither name nor category is in any of
			// the three sets. So a category listed only under roofs appears on the roof tab alone,
			// while an unlisted block appears on all three. Keyed by block ID, so ToDictionary
			// throws if two items share an ID.
			var toAdd = items.Where(i =>
			{
				if (buildFilter == null)
				{
					return true;
				}
				var blockDef = BlockManager[i.Block.ID];
				var blockName = blockDef.Name;
				if (allFilter.Contains(blockName))
				{
					return false;
				}

				if (buildFilter.Contains(blockName))
				{
					return true;
				}

				var category = blockDef.Category;
				if (buildFilter.Contains(category))
				{
					return true;
				}

				return !wallFilter.Contains(blockName) && !roofFilter.Contains(blockName) &&
					   !floorFilter.Contains(blockName) && !wallFilter.Contains(category) &&
					   !roofFilter.Contains(category) && !floorFilter.Contains(category);
			}).ToDictionary(i => i.Block.ID, i => i);

			// IDs are gathered first because inventoryIcons cannot be modified while it is being
			// enumerated.
			var toDelete = new List<ushort>();
			foreach (var blockIDIconPair in inventoryIcons)
			{
				Item item;
				if (!toAdd.TryGetValue(blockIDIconPair.Key, out item) || item.Quantity == 0)
				{
					toDelete.Add(blockIDIconPair.Key);
				}
			}

			foreach (var blockID in toDelete)
			{
				Destroy(inventoryIcons[blockID]);
				inventoryIcons.Remove(blockID);
			}

			foreach (var item in toAdd.Values)
			{
				GameObject go;
				if (!inventoryIcons.TryGetValue(item.Block.ID, out go))
				{
					go = Instantiate(inventoryIconPrefab);
					go.name = item.Block.GetDefinition().Name;
					inventoryIcons.Add(item.Block.ID, go);

					var tooltip = go.GetOrAddComponent<SmartTooltip>();
					tooltip.ToolTipText = item.Block.GetDefinition().FriendlyName;

					var button = go.GetComponent<Button>();
					// The ID is copied so each icon's click handler keeps its own block.
					ushort _blockID = item.Block.ID;
					button.onClick.AddListener(() =>
					{
						// Spawn first so ToggleShapeButtons sees a builder and enables the shapes
						// for this block; lastBlockID is stored for later shape changes.
						SpawnBuilder(_blockID);
						ToggleShapeButtons();
						lastBlockID = _blockID;
					});
				}

				// Every icon, new or reused, is placed under inventoryParent again on each pass.
				go.transform.ResetParent(inventoryParent, false);

				var blockDef = item.Block.GetDefinition();
				var spriteName = blockDef.Name;
				// All Grass-category blocks share one sprite; others load a sprite by block name,
				// and Resources.Load gives null if none exists.
				if (blockDef.Category == "Grass")
				{
					spriteName = "Grass";
				}

				go.FindChild("Image", true).GetComponent<Image>().sprite = Resources.Load<Sprite>(spriteName);
				var quantity = go.FindChild("Quantity", true);

				// The prefab editor hides counts; other modes show the current quantity.
				if (Game.GameManager.GameMode == GameMode.PrefabEditor)
				{
					quantity.gameObject.SetActive(false);
				}
				else
				{
					quantity.gameObject.SetActive(true);
					quantity.GetComponent<Text>().text = item.Quantity.ToString();
				}
			}

			RefreshFilter();
		}

		/// <summary>
		/// Replaces any builder and starts it with the given block and the current shape and mode;
		/// block 0 is used by the destroy button.
		/// </summary>
		private void SpawnBuilder(ushort blockID)
		{
			if (activeBuilder != null)
			{
				Destroy(activeBuilder.gameObject);
			}

			var go = Instantiate(builderPrefab);
			activeBuilder = go.GetComponent<Builder>();
			activeBuilder.Build(blockID, _buildShape, _buildMode);
		}

		/// <summary>
		/// Case-insensitive substring match on each block's friendly name; an empty search shows
		/// every icon. "oak" matches "Oak Wall".
		/// </summary>
		private void RefreshFilter()
		{
			foreach (var kvp in inventoryIcons)
			{
				if (string.IsNullOrEmpty(search.text))
				{
					kvp.Value.SetActive(true);
				}
				else
				{
					kvp.Value.SetActive(BlockManager[kvp.Key].FriendlyName.ToLower().Contains(search.text.ToLower()));
				}
			}
		}

		private void Update()
		{
			// Rebuilds icons at most once per frame after inventory changes.
			if (refreshIcons)
			{
				refreshIcons = false;
				UpdateIcons(currentItemType);
			}

			// Automatically slide quickly to the selected tab
			arrowRect.anchoredPosition = Vector2.Lerp(arrowRect.anchoredPosition, arrowTarget, Time.deltaTime * arrowSpeed);

			// Run the active builder
			if (activeBuilder != null)
			{
				// The move cursor is cleared while a builder is running.
				Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);

				// A finished builder is destroyed and its block forgotten. Unity makes the
				// destroyed reference compare equal to null, so later frames fall through to the
				// hover branch.
				if (activeBuilder.Finished)
				{
					if (editingObject != null)
					{
						SetOpacity(editingObject, false);
					}
					Destroy(activeBuilder.gameObject);
					lastBlockID = 0;
				}
				else
				{
					activeBuilder.Run();
				}
			}
			else if (!EventSystem.current.IsPointerOverGameObject())
			{
				// Hover picking runs only when the pointer is not over UI.
				var ray = Controls.Instance.CurrentCamera.ScreenPointToRay(Input.mousePosition);
				RaycastHit hit;

				// A 0.5-radius sphere cast up to 4000 units against object, highlight and kin
				// layers, then ValidateHit decides whether the hit may be edited.
				if (Physics.SphereCast(ray, 0.5f, out hit, 4000f, ObjectsAndHighlights) && ValidateHit(hit))
				{
					Cursor.SetCursor(moveCursor, new Vector2(moveCursor.width / 2f, moveCursor.height / 2f), CursorMode.Auto);

					// The highlight changes only when the hovered object changes, switching the
					// previous one off first.
					if (lastHighlight != hit.collider.ColliderToGameObject())
					{
						if (lastHighlight != null)
							lastHighlight.GetOrAddComponent<HighlightManager>().Off();

						hit.collider.ColliderToGameObject().GetOrAddComponent<HighlightManager>().On(Color.yellow, "Highlight");
						lastHighlight = hit.collider.ColliderToGameObject();
					}

					if (Input.GetMouseButtonDown(0))
					{
						// A left click opens the hovered object in a builder.
						EditObject(hit.collider.ColliderToGameObject());
					}
				}
				else
				{
					// Nothing valid under the cursor: drop the highlight and the move cursor.
					if (lastHighlight != null)
					{
						lastHighlight.GetOrAddComponent<HighlightManager>().Off();
						lastHighlight = null;
					}
					Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
				}
			}
		}

		/// <summary>
		/// Refuses objects whose context actions disable RemoveObject, beds whose owning kin has a
		/// Sleep command queued, living kin, and highlight-layer objects whose original layer was
		/// not the object layer. Anything else, including a bed with no owner found, is valid.
		/// </summary>
		private bool ValidateHit(RaycastHit hit)
		{
			var valid = true;

			var selected = hit.collider.ColliderToGameObject();

			var ctxActions = selected.GetComponentInChildren<ContextActions>();
			if (ctxActions != null)
			{
				if (ctxActions.DisabledActions.Any(c => c.ActionType == ActionType.RemoveObject))
				{
					return false;
				}
			}

			if (selected.CompareTag("Bed"))
			{
				// Stops at the first kin that owns the bed; only that kin's queue decides.
				foreach (var col in KinInfo.AllKin)
				{
					if (col != null)
					{
						var colInfo = col.GetComponent<KinInfo>();
						if (colInfo.OwnedBed == selected)
						{
							valid = !col.GetComponent<CommandQueue>().CommandWorkQueue.Any(c => c != null && c.Action != null && c.Action.ActionType == ActionType.Sleep);
							break;
						}
					}
				}
			}
			else if (selected.CompareTag("Kin"))
			{
				if (selected.GetComponentInParent<Health>().Status != HealthState.Dead)
				{
					valid = false;
				}
			}
			else if (selected.layer == highlightLayer)
			{
				var manager = selected.GetComponent<HighlightManager>();
				if (manager != null && manager.OrigLayer != objectLayer)
				{
					valid = false;
				}
			}

			return valid;
		}

		/// <summary>
		/// Order matters: the object turns translucent, a fresh builder is made without Build, the
		/// block ID is found from the object's name and handed over with the current shape, and
		/// only then are shape buttons re-evaluated now that a builder exists.
		/// </summary>
		private void EditObject(GameObject go)
		{
			editingObject = go;
			SetOpacity(go, true);

			SpawnObjectEditor();
			var blockID = BlockManager.GetDefinition(go.GetComponentInChildren<ObjectDetails>().ObjectName, false).BlockID;
			activeBuilder.EditObject(go, blockID, _buildShape);

			ToggleShapeButtons();
		}

		/// <summary>
		/// Changes only child meshes named "mesh mesh" or "mesh [default]", in any case.
		/// Transparent switches the material to premultiplied-alpha blending with depth writes off
		/// and render queue 3000, tinted by OPACITY. Opaque puts back the shader's own queue (-1),
		/// depth writes and a white colour.
		/// </summary>
		private void SetOpacity(GameObject go, bool transparent)
		{
			var meshes = go.GetComponentsInChildren<MeshRenderer>(true);

			foreach (var mesh in meshes)
			{
				var name = mesh.gameObject.name.ToLower();
				if (name == "mesh mesh" || name == "mesh [default]")
				{
					if (transparent)
					{
						mesh.material.SetOverrideTag("RenderType", "Transparent");
						mesh.material.SetInt("_SrcBlend", 1);
						mesh.material.SetInt("_DstBlend", 10);
						mesh.material.SetInt("_ZWrite", 0);
						mesh.material.DisableKeyword("_ALPHATEST_ON");
						mesh.material.DisableKeyword("_ALPHABLEND_ON");
						mesh.material.EnableKeyword("_ALPHAPREMULTIPLY_ON");
						mesh.material.renderQueue = 3000;
						mesh.material.color = new Color(OPACITY, OPACITY, OPACITY, OPACITY);
					}
					else
					{
						mesh.material.SetOverrideTag("RenderType", string.Empty);
						mesh.material.SetInt("_SrcBlend", 1);
						mesh.material.SetInt("_DstBlend", 0);
						mesh.material.SetInt("_ZWrite", 1);
						mesh.material.DisableKeyword("_ALPHATEST_ON");
						mesh.material.DisableKeyword("_ALPHABLEND_ON");
						mesh.material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
						mesh.material.renderQueue = -1;
						mesh.material.color = Color.white;
					}
				}
			}
		}

		/// <summary>
		/// Like SpawnBuilder, but the builder is not started; EditObject configures it straight
		/// afterwards.
		/// </summary>
		private void SpawnObjectEditor()
		{
			if (activeBuilder != null)
			{
				Destroy(activeBuilder.gameObject);
			}

			var go = Instantiate(builderPrefab);
			activeBuilder = go.GetComponent<Builder>();
		}
	}
}
