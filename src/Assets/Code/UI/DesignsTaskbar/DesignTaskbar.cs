/*
 * Shows the saved building designs as icons, lists the resources each one needs, lets the player
 * queue crafting of missing items, and places a chosen design in the world behind a movable
 * preview. Start builds one icon per design folder. Clicking an icon fills the detail panel
 * through CollateResources and IsPlaceable, then LaunchBuilder builds a preview Entity under a
 * rotation point if the design can be afforded. Each Update moves the preview to the cursor,
 * validates and tints it, handles rotation, and on a valid left click PlaceDesign writes the
 * blocks to the terrain, takes items and requests the objects. Inventory and crafting-queue events
 * only set a flag, and Update then rebuilds the panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assets.Code.BuildingEditor;
using Assets.Code.Commands;
using Assets.Code.Entities;
using Assets.Code.Forge;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Persistence;
using Assets.Code.UI.InfoDialog;
using Assets.Code.UI.Selection;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using Code.Forge;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Assets.Code.UI.DesignsTaskbar
{
#pragma warning disable 0618

	public class DesignTaskbar : MonoBehaviour
	{
		[Header("Controls")]
		[SerializeField]
		private Transform inventoryParent;

		[SerializeField]
		private InputField search;

		[SerializeField]
		private Button quitButton;

		[SerializeField]
		private Transform _recipeIconParent;

		[SerializeField]
		private GameObject _recipePanel;

		[SerializeField]
		private GameObject taskBar;

		[SerializeField]
		private GameObject firstUseDialog;

		[SerializeField]
		private GameObject chatWindow;

		[SerializeField]
		private GameObject _designDetailPanel;

		[SerializeField]
		private Text _detailInfoText;

		[SerializeField]
		private Text _detailHeadingText;

		[Header("Prefabs")]
		[SerializeField]
		private GameObject inventoryIconPrefab;

		[SerializeField]
		private GameObject _recipeIconPrefab;

		private Dictionary<ushort, GameObject> inventoryIcons = new Dictionary<ushort, GameObject>();

		/// <summary>
		/// Root of the placement preview, or null when nothing is being placed; the quit button and
		/// Update both branch on it.
		/// </summary>
		private GameObject _activeBuilder;

		private Entity _activeEntity;

		/// <summary>
		/// Preview object instances, passed to the cursor hit test in Update.
		/// </summary>
		private GameObject[] _activeObjects;

		/// <summary>
		/// Volumes of the preview objects that ValidatePlacement also checks against the terrain.
		/// </summary>
		private List<EntityVolume> _activeVolumes = new List<EntityVolume>();

		/// <summary>
		/// Target yaw in degrees, always 0, 90, 180 or 270 after Rotate; Transform and CreateObject
		/// use it, while _rotationPoint is animated towards it.
		/// </summary>
		private int _rotation;

		private Transform _rotationPoint;

		/// <summary>
		/// Material colours recorded before any tinting, so ValidateColour can restore them once a
		/// blocked spot becomes clear.
		/// </summary>
		private Dictionary<MeshRenderer, Color> _originalTints = new Dictionary<MeshRenderer, Color>();

		/// <summary>
		/// Maps each preview-local block coordinate to the UpdateInfo stored in the design;
		/// PlaceDesign groups by it.
		/// </summary>
		private Dictionary<Coordinate, UpdateInfo> _activeEntityBlockUpdates = new Dictionary<Coordinate, UpdateInfo>();

		/// <summary>
		/// Non-empty preview block coordinates, gathered once in LaunchBuilder so ValidatePlacement
		/// need not scan chunks every frame.
		/// </summary>
		private List<Coordinate> _entityBlocks = new List<Coordinate>();
		/// <summary>
		/// Design objects whose positions are already shifted into the preview's local frame.
		/// </summary>
		private List<PrefabObject> _prefabObjects = new List<PrefabObject>();

   	    private bool _isPlaceable;

		/// <summary>
		/// Set by the event handlers and cleared by Update when it rebuilds the panel.
		/// </summary>
		private bool _refreshRequired;
		/// <summary>
		/// Folder of the selected design; null until an icon is clicked.
		/// </summary>
		private string _currentDesign;
		/// <summary>
		/// Turn rate used by RotateOverTime, in degrees per second.
		/// </summary>
		private const float TURN_SPEED = 600;
		/// <summary>
		/// True while RotateOverTime runs, so further key presses only change the target angle.
		/// </summary>
		private bool _turning;
    
		/// <summary>
		/// Turns off camera controls and 2D selection so clicks and keys go to the taskbar; the
		/// first-use dialog appears only while the PlayerPrefs key is absent.
		/// </summary>
		private void OnEnable()
		{
			StatusMessageManager.Instance.gameObject.SetActive(false);
			_currentDesign = null;
			_recipePanel.SetActive(false);
			if (Controls.Instance != null)
			{
				Controls.Instance.enabled = false;
			}
			FindObjectOfType<Selection2D>().enabled = false;
			if (!PlayerPrefs.HasKey("DesignFirstTime"))
			{
				PlayerPrefs.SetInt("DesignFirstTime", 1);
				firstUseDialog.SetActive(true);
			}
			chatWindow.SetActive(false);
			// The handlers only raise a flag, so several events in one frame lead to a single
			// panel rebuild in Update.
			Engine.GlobalInventory.PropertyNotification.OnPropertyChanged += GlobalInventoryUpdatedHandler;
			CraftingManager.OnQueuesUpdated += CraftingManager_OnQueuesUpdated;
			_designDetailPanel.SetActive(false);
		}

		private void CraftingManager_OnQueuesUpdated()
		{
			_refreshRequired = true;
		}

		private void GlobalInventoryUpdatedHandler(string pn)
		{
			_refreshRequired = true;
		}

		private void OnDisable()
		{
			// Restores what OnEnable switched off; the Engine.Valid check keeps the unsubscribe
			// from touching an engine that is no longer valid.
			StatusMessageManager.Instance.gameObject.SetActive(true);
			search.text = string.Empty;
			if (Controls.Instance != null)
			{
				Controls.Instance.enabled = true;
				Controls.Instance.InputMode = InputMode.Normal;
				Controls.Instance.DeselectHighlights();
				Controls.Instance.EnableMovement();
			}
			var selection2D = FindObjectOfType<Selection2D>();
			if (selection2D != null)
			{
				selection2D.enabled = true;
			}
			Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
			if (Engine.Valid)
			{
				Engine.GlobalInventory.PropertyNotification.OnPropertyChanged -= GlobalInventoryUpdatedHandler;
			}
		}

		private void Start()
		{
			inventoryParent.gameObject.DestroyChildren();
			// Movement is disabled while typing so search keystrokes do not move the camera, and
			// it is enabled again when editing ends.
			search.onValueChanged.AddListener(delegate(string searchText)
			{
				Controls.Instance.DisableMovement();
			});
			search.onEndEdit.AddListener(delegate(string s)
			{
				Controls.Instance.EnableMovement();
			});
			// While a preview exists, quit only cancels it; a second press closes this bar and
			// shows the main taskbar.
			quitButton.onClick.AddListener(delegate
			{
				if (_activeBuilder == null)
				{
					gameObject.SetActive(false);
					taskBar.SetActive(true);
				}
				else if (_activeBuilder != null)
				{
					Destroy(_activeBuilder);
				}
			});

			_recipePanel.SetActive(false);
			LoadDesigns();
		}

		private void LoadDesigns()
		{
			// Only folders holding thumbnail.png become icons; each such folder also needs a
			// design.dat, which CreateIcon reads.
			if (Directory.Exists(GameSettings.PrefabSaveRoot))
			{
				string[] designFolders = Directory.GetDirectories(GameSettings.PrefabSaveRoot);
				List<string> validFolders = new List<string>();
				foreach (string designFolder in designFolders)
				{
					bool jpgExists = File.Exists(designFolder + "/thumbnail.png");
					if (jpgExists)
					{
						validFolders.Add(designFolder);
					}
				}
				validFolders.ForEach(CreateIcon);
			}
		}

		private void CreateIcon(string designFolder)
		{
			var icon = Instantiate(inventoryIconPrefab);
			icon.transform.SetParent(inventoryParent, false);
			icon.FindChild("Image", true).GetComponent<RawImage>().texture = LoadTexture(designFolder);
			var button = icon.GetComponent<Button>();
			// Read here only for the display name; the selection handlers read the file again.
			JObject designContents = JObject.Parse(File.ReadAllText(designFolder + "/design.dat"));
			string designName = designContents["Name"].ToString();
			// PopulateDetailsPanel must run before LaunchBuilder, because LaunchBuilder depends on
			// the _isPlaceable value it sets.
			button.onClick.AddListener(delegate
			{
				_designDetailPanel.SetActive(true);
				if (_activeBuilder != null)
				{
					Destroy(_activeBuilder);
				}
				_currentDesign = designFolder;
				_recipePanel.SetActive(true);
				PopulateDetailsPanel(designFolder);
				LaunchBuilder(designFolder);
				_detailHeadingText.text = designName;
			});
			var tooltip = icon.GetOrAddComponent<SmartTooltip>();
			tooltip.ToolTipText = designName;
		}

		private void PopulateDetailsPanel(string designFolder)
		{
			_recipeIconParent.gameObject.DestroyChildren();
			Dictionary<ushort, int> requirements = CollateResources(designFolder);
			foreach (var p in requirements)
			{
				CreateRecipeIcon(p.Key, p.Value);
			}
			_isPlaceable = IsPlaceable(designFolder);
			_detailInfoText.text = _isPlaceable ? "Ready to Place" : "<color=red>Need Resources</color>";
		}

		/// <summary>
		/// Counts one unit per block and one per object, keyed by ID; e.g. three blocks of ID 5 and
		/// two objects mapping to ID 40 give {5:3, 40:2}.
		/// </summary>
		private static Dictionary<ushort, int> CollateResources(string designFolder)
		{
			JObject designContents = JObject.Parse(File.ReadAllText(designFolder + "/design.dat"));
			Dictionary<ushort, int> resourceRequirements = new Dictionary<ushort, int>();
			foreach (var blockToken in designContents["Blocks"])
			{
				BlockChange bc = blockToken.ToObject<BlockChange>(JsonHelpers.jsonSerializer);
				int qty = 0;
				if (!resourceRequirements.TryGetValue(bc.id, out qty))
				{
					resourceRequirements.Add(bc.id, 1);
				}
				else
				{
					resourceRequirements[bc.id] = qty + 1;
				}
			}
			foreach (var objToken in designContents["Objects"])
			{
				PrefabObject po = objToken.ToObject<PrefabObject>(JsonHelpers.jsonSerializer);
				// Objects are counted under their placeable ID, the same ID PlaceDesign later
				// takes from inventory.
				var objectID = GetPlaceableID(po.ID);
				int qty = 0;
				if (!resourceRequirements.TryGetValue(objectID, out qty))
				{
					resourceRequirements.Add(objectID, 1);
				}
				else
				{
					resourceRequirements[objectID] = qty + 1;
				}
			}
			return resourceRequirements;
		}

		private static bool IsPlaceable(string design)
		{
			var requiredResources = CollateResources(design);
			// Re-reads the design and asks RecipeHelper whether the totals are all available.
			return RecipeHelper.IsCraftable(requiredResources.Select(i => new ResourceRequirement(i.Key, i.Value)).ToArray());
		}

		private void CreateRecipeIcon(ushort blockID, int qtyRequired)
		{
			ResourceRequirement rr = new ResourceRequirement(blockID, qtyRequired);
			int availQty = RecipeHelper.GetResourceCount(rr);
			// Sums queued counts for this item across every CraftingManager in the scene.
			int queueCount = FindObjectsOfType<CraftingManager>().Sum(c => c.GetItemsQueuedCount(Engine.BlockManager[blockID].Name));
			var icon = Instantiate(_recipeIconPrefab);
			icon.transform.SetParent(_recipeIconParent, false);
			icon.name = Engine.BlockManager[blockID].Name;
			
			icon
				.FindChild("Image", true)
				.GetComponent<Image>().sprite = Resources.Load<Sprite>(RecipeHelper.GetRecipeIconName(rr));

			// Shows available over required, with the available count in red when short, e.g. 2/5,
			// plus the queued count beneath.
			icon
				.FindChild("Quantity", true)
				.GetComponentInChildren<Text>().text = availQty >= qtyRequired ? string.Format("{0}/{1}\n<color=grey><size=10>{2} Queued</size></color>", availQty, qtyRequired, queueCount) : string.Format("<color=red>{0}</color>/{1}\n<color=grey><size=10>{2} Queued</size></color>", availQty, qtyRequired, queueCount);
			var tooltip = icon.AddComponent<SmartTooltip>();
			tooltip.ToolTipText = RecipeHelper.GetRecipeFriendlyName(rr);
			var b = icon.GetComponentInChildren<Button>();

			// The craft button is hidden when there is no recipe; it is disabled with a reason
			// tooltip when the item is unresearched, when its crafting station is absent, or when
			// recipe resources are short.
			var r = Engine.ObjectManager.GetRecipe(icon.name);
			if (r.Length == 0)
			{
				b.gameObject.SetActive(false);
			}
			else if (ResearchTree.Instance.IsResearched(icon.name))
			{
				var obj = Engine.ObjectManager.GetDetails(icon.name);
				// An empty craftingMethod means no station is needed.
				var hasReq = string.IsNullOrEmpty(obj.craftingMethod) || Engine.ObjectManager.GetInstancesByName(obj.craftingMethod).Length > 0;
				
				if (hasReq)
				{
					var canCraft = RecipeHelper.IsCraftable(r);
					if (!canCraft)
					{
						b.interactable = false;
						b.gameObject.AddComponent<SmartTooltip>().ToolTipText = "Missing Resources";
					}
				}
				else
				{
					b.interactable = false;
					b.gameObject.AddComponent<SmartTooltip>().ToolTipText = "Need a " + Engine.BlockManager.GetDefinition(obj.craftingMethod).FriendlyName;
				}
			}
			else
			{
				b.interactable = false;
				b.gameObject.AddComponent<SmartTooltip>().ToolTipText = "Needs to be Researched";
			}
			// Only buttons left interactable get a click listener.
			if (b.interactable)
			{
				b.onClick.AddListener(delegate
				{
					QueueItem(icon.name);
				});
			}
		}

		/// <summary>
		/// Queues the item at the station instance nearest the current camera by squared distance;
		/// returns silently when none exist.
		/// </summary>
		private void QueueItem(string item)
		{
			var obj = Engine.ObjectManager.GetDetails(item);
			var methods = Engine.ObjectManager.GetInstancesByName(obj.craftingMethod);
			var nearest = methods.OrderBy(m => (Controls.Instance.CurrentCamera.gameObject.transform.position - m.transform.position).sqrMagnitude).FirstOrDefault();
			if (nearest == null)
			{
				return;
			}
			var method = nearest.GetComponent<CraftingManager>();
			method.EnqueueItem(item);
			ChatController.Instance.DisplayMessage(MessageImportance.Informational, string.Format("Queued a {0} to nearest {1}", obj.FriendlyName, Engine.BlockManager.GetDefinition(obj.craftingMethod).FriendlyName));
		}

		private void LaunchBuilder(string folder)
		{
			// Nothing is previewed for a design the player cannot afford.
			if (!_isPlaceable)
			{
				return;
			}
			if (_activeBuilder != null)
			{
				Destroy(_activeBuilder);
			}
			_rotation = 0;
			JObject designContents = JObject.Parse(File.ReadAllText(folder + "/design.dat"));
			_activeBuilder = new GameObject("Design");
			_activeBuilder.tag = "SelectionChild";
			_rotationPoint = new GameObject("RotationPoint").transform;
			_rotationPoint.SetParent(_activeBuilder.transform, false);
			var entity = _rotationPoint.gameObject.AddComponent<Entity>();
			List<BlockChange> blocks = new List<BlockChange>();
			
			foreach (var blockToken in designContents["Blocks"])
			{
				BlockChange bc = blockToken.ToObject<BlockChange>(JsonHelpers.jsonSerializer);
				blocks.Add(bc);
			}
			// Blocks drop one cell, and the objects are lowered one unit at the matching step
			// below, so both stay aligned.
			blocks.ForEach(p => p.location = p.location + Coordinate.Down);
			Coordinate min, max;
			Coordinate.GetMinMax(blocks.Select(b => b.location), out min, out max);
			// Midpoint of the bounding box with Y forced to 0, so only X and Z are centred; e.g.
			// min (0,-1,0) and max (4,2,6) give (2,0,3).
			Coordinate centre = min + (max.ToVector3() - min.ToVector3()) / 2;
			centre.Y = 0;
			blocks.ForEach(p => p.location = p.location - centre);
			
			_activeEntityBlockUpdates.Clear();
			blocks.ForEach(p =>
			{
				entity[p.location] = new Block(p.id);
				// Dictionary.Add throws if the design lists the same location twice.
				_activeEntityBlockUpdates.Add(p.location, p.trackedType);
			});
			_activeEntity = entity;
			_entityBlocks.Clear();
			// Each chunk is scanned over the cube from its key to key+31 on every axis, keeping
			// only non-empty cells.
			foreach (var chunk in _activeEntity.Chunks)
			{
				Coordinate coord = chunk.Key;
				CubicIterator ci = new CubicIterator(coord, coord + new Coordinate(31));
				foreach (Coordinate c in ci)
				{
					if (!_activeEntity[c].Empty)
					{
						_entityBlocks.Add(c);
					}
				}
			}
			entity.CreateMeshes();
			_activeVolumes.Clear();
			_originalTints.Clear();
			_prefabObjects.Clear();
			var activeObjects = new List<GameObject>();
			foreach (var objectToken in designContents["Objects"])
			{
				PrefabObject po = objectToken.ToObject<PrefabObject>(JsonHelpers.jsonSerializer);
				var prefab = Engine.ObjectManager.GetPrefab(new Block(po.ID));
				// Moves objects into the same local frame as the blocks: centre subtracted and one
				// unit down.
				po.Position = po.Position - centre.ToVector3() - Vector3.up;
				_prefabObjects.Add(po);
				GameObject obj = Instantiate(prefab);
				activeObjects.Add(obj);
				obj.tag = "SelectionChild";
				// Preview objects become dummies whose BoxCollider is a trigger, so they can be
				// hit by cursor tests without blocking physically.
				Engine.ConvertToDummyObject(obj, typeof(BoxCollider));
				var bc = obj.GetComponentInChildren<BoxCollider>();
				bc.isTrigger = true;
				obj.transform.SetParent(_rotationPoint, false);
				obj.transform.localPosition = po.Position.ToVector3();

				// Brings the stored rotation into 0..359; e.g. -90 becomes 270.
				int rot = po.Rotation%360;
				if (rot < 0)
				{
					rot += 360;
				}
				HelperMethods.Rotate(obj, rot);
                var v = obj.GetComponent<EntityVolume>();
                if (v != null)
                {
                    _activeVolumes.Add(v);
                }
			}
			_activeObjects = activeObjects.ToArray();

			// Colours are read from sharedMaterial before any tinting, giving ValidateColour the
			// originals.
			var renderers = _activeBuilder.GetComponentsInChildren<MeshRenderer>(true);
			foreach (var r in renderers)
			{
	            if (r != null && r.sharedMaterial != null)
	            {
					_originalTints.Add(r, r.sharedMaterial.color);
		        }
			}
		}
    
		private void Update()
		{
			// Preview input is ignored while the pointer is over UI.
			if (_activeBuilder != null && !EventSystem.current.IsPointerOverGameObject())
			{
				Coordinate hit, binormal;
				if (HelperMethods.GetBlockAtCursorCollider(out hit, out binormal, false, _activeObjects))
				{
					// Puts the preview on the cell next to the hit face, the hit cell plus the
					// face normal.
					Coordinate next = hit + binormal;
					_activeBuilder.transform.position = next.ToVector3();
					ValidatePlacement();
				}
				Rotate();

				//Test for a left mouse click.
				if (Input.GetMouseButtonDown(0) && ValidatePlacement())
				{
					// Placement is re-checked on the click itself, and the preview is destroyed
					// afterwards so later Updates stop driving it.
					PlaceDesign();
					Destroy(_activeBuilder);
				}
			}
			// The flag is cleared before rebuilding, and only when the panel is visible with a
			// design selected.
			if (_refreshRequired && _recipePanel.activeInHierarchy && !string.IsNullOrEmpty(_currentDesign))
			{
				_refreshRequired = false;
				PopulateDetailsPanel(_currentDesign);
			}
		}

		private void PlaceDesign()
		{
			// A block with any UpdateInfo other than Wall, Floor or Roof throws in the grouping
			// loop, before the terrain is changed.
			var structures = new Dictionary<UpdateInfo, List<Coordinate>>();
			structures.Add(UpdateInfo.Wall, new List<Coordinate>());
			structures.Add(UpdateInfo.Floor, new List<Coordinate>());
			structures.Add(UpdateInfo.Roof, new List<Coordinate>());
			foreach (var kvp in _activeEntityBlockUpdates)
			{
				if (!structures.ContainsKey(kvp.Value))
				{
					throw new InvalidOperationException("UdpateInfo " + kvp.Value + " is not allowed");
				}
				structures[kvp.Value].Add(kvp.Key);
			}
			foreach (var st in structures)
			{
				var locs = st.Value;
				for (int i = 0; i < locs.Count; i++)
				{
					Coordinate loc = locs[i];
					Coordinate transformed = Transform(loc);
					Block b = _activeEntity[loc];
					Engine.TerrainEntity[transformed] = b;
					// Each block gets its own change notification flagged Delta plus its structure
					// group.
					Engine.TerrainEntity.FinishedModifying(transformed, transformed, UpdateInfo.Delta | st.Key);
					// Cells with block ID 0 are written but not charged to inventory.
					if (b.ID != 0)
					{
						Engine.GlobalInventory.TakeItem(_activeEntity[loc].ID, 1);
					}
				}
			}
			// Each object costs one of its placeable ID and is requested at its rotated world
			// position.
			foreach (var p in _prefabObjects)
			{
				Engine.GlobalInventory.TakeItem(GetPlaceableID(p.ID), 1);
				this.CreateObject(p);
			}
		}

		/// <summary>
		/// Returns the ID unchanged for placeable objects; otherwise uses the block ID of the first
		/// placeable prefab in the same group, if there is one.
		/// </summary>
		private static ushort GetPlaceableID(ushort objectID)
		{
			var obj = Engine.ObjectManager.GetDetails(objectID);
			if (!obj.IsPlaceable)
			{
				var platformVariants = Engine.ObjectManager.GetGroupPrefabs(obj.ObjectGroup);
				var placeable = platformVariants.FirstOrDefault(g => g.GetComponent<ObjectDetails>().IsPlaceable);
				if (placeable != null)
				{
					objectID = Engine.BlockManager.GetDefinition(placeable.GetComponent<ObjectDetails>().ObjectName).BlockID;
				}
			}
			return objectID;
		}

		private void CreateObject(PrefabObject pb)
		{
			// Adds the preview rotation to the design rotation; e.g. 270 plus 180 gives 450,
			// stored as 90.
			int rot = pb.Rotation + _rotation;
			rot = rot%360;
			Coordinate coordinate = Transform(pb.Position);
			NetworkedInstanceHelper.Instance.RequestCreateObject(pb.ID, coordinate, rot);
		}

		/// <summary>
		/// Rotates a preview-local coordinate by _rotation about Y, rounds it back to a coordinate
		/// and offsets it by the preview position; e.g. at 90 degrees, local (1,0,0) becomes
		/// (0,0,-1) before the offset. Validation and placement both use it, so they cover the same
		/// cells.
		/// </summary>
		private Coordinate Transform(Coordinate local)
		{
			Vector3 transformed = Quaternion.Euler(0, _rotation, 0) * local.ToVector3();
			Vector3 mid = transformed.VectorMidPointRound();
			Coordinate center = mid.ToCoordinate();
			return center + _activeBuilder.transform.position.ToCoordinate();
		}

		/// <summary>
		/// Fails on the first transformed block cell that is occupied or reserved, then checks each
		/// volume's cells the same way. Either way, it tints the preview.
		/// </summary>
		private bool ValidatePlacement()
		{
			bool allClear = true;
			for (int i = 0; i < _entityBlocks.Count; i++)
			{
				Coordinate block = _entityBlocks[i];
				Coordinate transformed = Transform(block);
				Block existing = Engine.TerrainEntity[transformed];
				if (!existing.Empty || BlockReserve.Instance.IsReserved(transformed))
				{
					allClear = false;
					break;
				}
			}
			if (allClear)
			{
				foreach (EntityVolume volume in _activeVolumes)
				{
					// Volume cells come from the volume itself rather than through Transform.
					HashSet<Coordinate> blockCoords = new HashSet<Coordinate>(volume.ComputeColliderCoords());
					foreach (Coordinate b in blockCoords)
					{
						Block bl = Engine.TerrainEntity[b];
						if (!bl.Empty || BlockReserve.Instance.IsReserved(b))
						{
							allClear = false;
							break;
						}
					}
					if (!allClear)
					{
						break;
					}
				}
			}
			ValidateColour(_activeBuilder, allClear);
			return allClear;
		}

		/// <summary>
		/// Only renderers recorded in _originalTints are touched; the colour goes on the renderer's
		/// material and also on _Tint when the shader has it.
		/// </summary>
		private void ValidateColour(GameObject go, bool valid)
		{
			go.GetComponentsInChildren<MeshRenderer>(true).ForEach(delegate(MeshRenderer mr)
			{
				if (mr != null && mr.material != null && _originalTints.ContainsKey(mr))
				{
					Color colour = valid ? _originalTints[mr] : Color.red;
					mr.material.color = colour;
					if (mr.material.HasProperty("_Tint"))
					{
						mr.material.SetColor("_Tint", colour);
					}
				}
			});
		}

		/// <summary>
		/// Q turns back 90 degrees, while E or the right mouse button turns forward 90, wrapping
		/// within 0..270; a new coroutine starts only if none is turning.
		/// </summary>
		private void Rotate()
		{
			if (Input.GetKeyDown(KeyCode.Q))
			{
				_rotation -= 90;
				if (_rotation < 0)
				{
					_rotation = 270;
				}
				if (!_turning)
				{
					StartCoroutine(RotateOverTime());
				}
			}
			if (Input.GetKeyDown(KeyCode.E) || Input.GetMouseButtonDown(1))
			{
				_rotation += 90;
				if (_rotation >= 360)
				{
					_rotation = 0;
				}
				if (!_turning)
				{
					StartCoroutine(RotateOverTime());
				}
			}
		}

		/// <summary>
		/// Step size is fixed from the frame time at start, falling back to 1/60 second if that is
		/// 0; e.g. 1/60 times 600 gives 10 degrees a frame. Each frame turns the rotation point
		/// about the preview's position plus HalfVector3 until the angle matches or the preview is
		/// gone.
		/// </summary>
		private IEnumerator RotateOverTime()
		{
			_turning = true;
			float t = Time.deltaTime;
			if (t == 0)
			{
				t = 1 / 60f;
			}
			float deg = _rotationPoint.rotation.eulerAngles.y % 360;
			if (deg < 0)
			{
				deg += 360;
			}
			while (_activeBuilder != null && !Mathf.Approximately(deg, _rotation))
			{
				float distance = (_rotation - _rotationPoint.rotation.eulerAngles.y);
				int dir = (distance >= 0) ? 1 : -1;
				if (distance > 180 || distance < -180)
				{
					dir = -dir;
				}
				
				float dt = dir * t * TURN_SPEED;

				// The last step is clamped so it does not overshoot the target.
				if (Mathf.Abs(dt) > Mathf.Abs(distance))
				{
					dt = distance;
				}

				_rotationPoint.transform.RotateAround(_activeBuilder.transform.position + HelperMethods.HalfVector3, Vector3.up, dt);

				deg = _rotationPoint.eulerAngles.y % 360;
				if (deg < 0)
				{
					deg += 360;
				}

				yield return null;
			}
			_turning = false;
		}
    
		private static Texture2D LoadTexture(string folder)
		{
			// A 1x1 texture that LoadImage resizes to the PNG's dimensions.
			Texture2D tex = new Texture2D(1, 1);
			byte[] data = File.ReadAllBytes(folder + "/thumbnail.png");
			tex.LoadImage(data);
			return tex;
		}
	}
}
