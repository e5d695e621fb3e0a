/*
 * Runs one in-world selection of grid cells for a chosen tool icon: the player places it at the
 * cursor, drags it into a range and confirms it, and it then becomes work orders, zones or instant
 * world edits, with networked copies kept in step by RPC. Every instance joins a static list in
 * Awake and leaves it in OnDestroy or DestroySelection. That shared list is what cursor picking,
 * placement checks, overlap tests and erasing use to see the other selections. Init has to run
 * first, because it sets up the icon, the filters, the tinted material and a hidden preview;
 * Updater then reads input and moves the selection from Place through Scale or Confirm to
 * Complete. Confirm issues only the cells that changed since the previous confirm, and Update
 * checks every two seconds whether a finished or abandoned selection should destroy itself. Child
 * previews are keyed by cell in childObjects and mirrored in childLocations, which is serialized
 * and used by PostDeserialize to rebuild them.
 */
using Assets.Code.BlockData;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Entities;
using Assets.Code.Forge;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Persistence;
using Assets.Code.Plants;
using Assets.Code.TerrainGeneration;
using Assets.Code.UI;
using Assets.Code.UI.Speech;
using Assets.Code.UI.Taskbar;
using Assets.Code.UI.ZoneManagement;
using Assets.Code.Utility;
using Assets.Code.World;
using Assets.Code.Zones;
using BeardedManStudios.Network;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;

namespace Assets.Code.UI.Selection
{
    [System.Serializable]
    public partial class SelectionManager : NetworkedMonoBehavior
    {
        /// <summary>
        /// Raised by ComputeSelection only when the size of the range changes. The empty default
        /// handler lets callers invoke it without a null check.
        /// </summary>
        public event Action<SelectionManager> OnSelectionChanged = (SelectionManager s) => { };
        /// <summary>
        /// Registry of every live selection, shared across instances and read by cursor picking,
        /// overlap and placement checks, and erase propagation. Entries are added in Awake and
        /// removed in OnDestroy or DestroySelection. RemoveDestroyed prunes entries that Unity has
        /// destroyed.
        /// </summary>
        private static List<SelectionManager> selections = new List<SelectionManager>();

        /// <summary>
        /// Drag shape. ProcessInput switches it to Wall when LeftAlt is held with a line, column or
        /// range placement style, and to Slab otherwise. A Wall selection needs a second pass
        /// before it completes.
        /// </summary>
        [SerializeField, JsonProperty]
        private SelectionStyle selectionStyle;
        /// <summary>
        /// Which pass of a Wall selection is running. GotoNextMode moves First to Second, and
        /// Second to Complete.
        /// </summary>
        [SerializeField, JsonProperty]
        private SelectionPass selectionPass;
        /// <summary>
        /// Stage of the interaction. Awake registers it as a network variable, so it travels to
        /// peers as an int.
        /// </summary>
        [SerializeField, JsonProperty]
        private SelectionMode selectionMode;
        /// <summary>
        /// Chooses whether placement targets the picked block itself (AtBlock) or the neighbouring
        /// cell on the side the ray came from. Updater, ProcessInput, ValidatePos and
        /// CreateRequiredChildren all branch on it.
        /// </summary>
        [SerializeField, JsonProperty]
        private BlockMode blockMode;

        [JsonIgnore]
        public SelectionMode Mode
        {
            get => selectionMode;
            set => selectionMode = value;
        }
        
        /// <summary>
        /// Cursor-following copy of the child prefab, shown only in Place mode. Init strips it to a
        /// dummy object and keeps it hidden until a block is under the cursor.
        /// </summary>
        [JsonIgnore, SerializeField]
        private GameObject placementGO;
        /// <summary>
        /// Prefab instantiated for every selected cell. Init takes it from the icon, and it is
        /// serialized so PostDeserialize can rebuild children from it.
        /// </summary>
        [JsonProperty, SerializeField]
        private GameObject childPrefab;

        /// <summary>
        /// Per-selection tinted copy of the shared selection material, assigned as the shared
        /// material of the preview and of every child.
        /// </summary>
        private Material childMaterial;

        /// <summary>
        /// Uses the dictionary indexer, so it throws KeyNotFoundException when no child exists at
        /// c. Check ChildObjects first.
        /// </summary>
        public GameObject GetChild(Coordinate c)
        {
            return childObjects[c];
        }

        /// <summary>
        /// Live child previews keyed by cell. They are not serialized and are rebuilt from
        /// childLocations. CreateChildObject adds to both collections, and RemoveChildAt and
        /// EraseChildAt remove from both, so the two stay in step.
        /// </summary>
        [JsonIgnore, SerializeField]
        private Dictionary<Coordinate, GameObject> childObjects = new Dictionary<Coordinate, GameObject>();

        /// <summary>
        /// Returns a fresh copy of the keys, so callers can iterate it while children change; each
        /// call allocates a new set.
        /// </summary>
        [JsonIgnore]
        public HashSet<Coordinate> ChildObjects
        {
            get
            {
                return new HashSet<Coordinate>(childObjects.Keys);
            }
        }

        [JsonIgnore]
        public List<GameObject> Children
        {
            get => childObjects.Values.ToList();
        }

        /// <summary>
        /// Inclusive box from the first placed cell (Start) to the latest cursor cell (End).
        /// Outside AutoColumn, ComputeUpdatedRange keeps Start fixed and moves only End.
        /// </summary>
        [JsonProperty, SerializeField]
        private CoordinateRange selectionRange;
        
        [JsonIgnore]
        public CoordinateRange SelectionRange { get => selectionRange; }
        /// <summary>
        /// Cells this selection claims when other selections test for overlap. A Single selection
        /// with a child reports that child's collider cells, or its rounded centre cell if it has
        /// no EntityVolume. A Single selection without a child reports its whole range. Every other
        /// style reports the range minus erased cells.
        /// </summary>
        [JsonIgnore]
        private IEnumerable<Coordinate> UsedBlocks
        {
            get
            {
                if (placementStyle == PlacementStyle.Single)
                {
                    var go = childObjects.Values.FirstOrDefault();
                    if (go != null)
                    {
                        EntityVolume ev = go.GetComponent<EntityVolume>();
                        IEnumerable<Coordinate> blocks;
                        if (ev != null)
                        {
                            blocks = ev.ComputeColliderCoords();
                        }
                        else
                        {
                            blocks = new Coordinate[] { go.transform.position.VectorMidPointRound().ToCoordinate() };
                        }
                        return blocks;
                    }
                    else
                    {
                        return new CubicIterator(selectionRange);
                    }
                }
                else
                {
                    // The Where clause runs lazily, so erasedChildren is read when the caller
                    // enumerates the result, not when the property is read.
                    return new CubicIterator(selectionRange).Where(s => !erasedChildren.Contains(s));
                }
            }
        }
        /// <summary>
        /// Serialized list of the cells that have children. PostDeserialize uses it to recreate
        /// childObjects, because the GameObject dictionary is not saved.
        /// </summary>
        [JsonProperty]
        private HashSet<Coordinate> childLocations = new HashSet<Coordinate>();

        /// <summary>
        /// Set once by DestroySelection. It stops Updater and a second teardown from running, and
        /// it makes other selections ignore this one in overlap and placement checks.
        /// </summary>
        [JsonProperty, SerializeField]
        private bool destroyed;

        public bool Destroyed { get => destroyed; }

        [JsonIgnore]
        public IconBehaviour IconBehaviour { get => iconBehaviour; }

        [JsonIgnore]
        private IconBehaviour iconBehaviour;
        /// <summary>
        /// Rotation in degrees, exposed read-only through Rotation and marked NetSync for the
        /// networking layer.
        /// </summary>
        [NetSync, JsonProperty, SerializeField]
        private int placementRotation;

        [JsonIgnore]
        public int Rotation { get => placementRotation; }
        /// <summary>
        /// Shape rule enforced by ValidByStyle. AutoColumn changes how clicks and range growth
        /// work, and Single changes what UsedBlocks reports.
        /// </summary>
        [JsonProperty, SerializeField]
        private PlacementStyle placementStyle;

        [JsonIgnore]
        public PlacementStyle Style { get => placementStyle; }
        [JsonProperty, SerializeField]
        private Block block;
        /// <summary>
        /// Allowed blocks; null means no block filter. In AtBlock mode the target block must be
        /// listed. In the other mode the block below must be listed, or the cell below must hold a
        /// child of another selection whose icon block is listed.
        /// </summary>
        [JsonProperty, SerializeField]
        private Block[] filters;
        /// <summary>
        /// Set by PostDeserialize on the server owner. NetworkInitialized then broadcasts
        /// RpcPostDeserialize once and clears the flag.
        /// </summary>
        private bool syncDeserialize;

        public string ObjectName { get; private set; }
        /// <summary>
        /// Work action per confirmed cell, filled by CreateWork. Entries are removed as their
        /// actions finish, and RemoveIfFinished reads them to decide when the selection is done.
        /// </summary>
        [JsonProperty]
        private Dictionary<Coordinate, BaseAction> actions = new Dictionary<Coordinate, BaseAction>();
        [JsonProperty, SerializeField]
        private Coordinate placementLastPos;
        /// <summary>
        /// Seconds since Update last ran its finish check. The timer resets to zero at two seconds,
        /// so any overshoot is dropped.
        /// </summary>
        private float checkTimer;

        /// <summary>
        /// Cleared in Init when the prefab's ObjectDetails forbids rotation; RotateChild then does
        /// nothing.
        /// </summary>
        bool allowRotate = true;

        /// <summary>
        /// Cells removed one at a time by erasing. UsedBlocks and CreateRequiredChildren skip them
        /// and DestroyUnneededChildren deletes them, so dragging the range again does not bring
        /// them back.
        /// </summary>
        [JsonProperty, SerializeField]
        private HashSet<Coordinate> erasedChildren = new HashSet<Coordinate>();

        /// <summary>
        /// Child count last reflected in the global inventory. SyncReservedItems moves only the
        /// difference: with lastCount 3, a count of 5 takes 2 items, and a later count of 1 returns
        /// 4.
        /// </summary>
        private int lastCount;
        /// <summary>
        /// Plant component cached by GetSeedName after its first search.
        /// </summary>
        [JsonIgnore]
        private Plant plant;

        public static IEnumerable<SelectionManager> Selections { get => selections; }
        /// <summary>
        /// Snapshot of the children at the last confirm. GetSelectionSet compares against it, so a
        /// repeated Confirm only issues new cells and cancels removed ones.
        /// </summary>
        [JsonProperty, SerializeField]
        private SelectionSnapshot previousSnapshot;

        [JsonProperty, SerializeField]
        private bool confirmed;

        /// <summary>
        /// Zone created when a Till selection is confirmed. RemoveIfFinished keeps the selection
        /// alive until the zone reports it is tilled.
        /// </summary>
        [SerializeField]
        private FarmZoneManager farmingZone;
        /// <summary>
        /// Zone created when a Quarry selection is confirmed. RemoveIfFinished keeps the selection
        /// alive until its top layer is complete.
        /// </summary>
        [SerializeField]
        private QuarryZoneManager quarryZoneManager;

        /// <summary>
        /// Turns off transform syncing, so only the explicit RPCs and the mode variable cross the
        /// network. The instance joins the registry here, before Init runs.
        /// </summary>
        private void Awake()
        {
            serializePosition = SerializeVector3Properties.None;
            serializeRotation = SerializeVector3Properties.None;
            serializeScale = SerializeVector3Properties.None;

            AddNetworkVariable(() => (int)selectionMode, (s) => selectionMode = (SelectionMode)s);

            selections.Add(this);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            selections.Remove(this); // as the scene goes, so do its selections
        }

        /// <summary>
        /// When networking becomes ready after an owner-side PostDeserialize, sends the block ID
        /// and style to the other peers. The RPC is buffered, so peers that join later also
        /// rebuild.
        /// </summary>
        protected override void NetworkInitialized()
        {
            base.NetworkInitialized();
            if (IsOwner && syncDeserialize)
            {
                syncDeserialize = false;
                RPC("RpcPostDeserialize", NetworkReceivers.OthersBuffered, block.ID, selectionStyle.ToString());
            }
        }

        /// <summary>
        /// Sets up a fresh selection from an icon: copies the icon, builds filters and the tinted
        /// material, spawns the hidden preview and starts in Place mode as PlaneXZ. The owner then
        /// sends RpcInit so every peer runs the same steps.
        /// </summary>
        public void Init(IconBehaviour ib, SelectionStyle ss)
        {
            selectionStyle = ss;
            iconBehaviour = gameObject.GetOrAddComponent<IconBehaviour>();
            iconBehaviour.Clone(ib);
            MakeFilters(ib);

            // Instantiate makes a copy, so tinting it does not change the shared selection
            // material asset.
            childMaterial = Instantiate(Controls.Instance.selectionMaterial);
            childMaterial.mainTexture = ib.material.mainTexture;
            // Erase keeps the icon colour as it is. Every other action multiplies the icon colour
            // by the selection material colour, so a white icon takes on the selection colour
            // unchanged.
            if (ib.actionType != ActionType.Erase)
            {
                childMaterial.color = ib.material.color * Controls.Instance.selectionMaterial.color;
            }
            else
            {
                childMaterial.color = ib.material.color;
            }


            selectionMode = SelectionMode.Place;
            blockMode = ib.blockMode;
            childPrefab = ib.childPrefab;
            

            // The preview is created from the same prefab as the children. It is stripped,
            // parented, given the selection material, named so PostDeserialize can find it,
            // untagged so it is not taken for a SelectionChild, and hidden.
            placementGO = Instantiate(childPrefab);
            RemoveComponents(placementGO);
            placementGO.transform.SetParent(transform);
            placementGO.GetComponentInChildren<MeshRenderer>().sharedMaterial = childMaterial;
            placementGO.name = "PlacementObject";
            placementGO.tag = "Untagged";
            placementGO.SetActive(false);

            ObjectDetails od = childPrefab.GetComponent<ObjectDetails>();
            if (od != null)
            {
                allowRotate = od.AllowRotate;
            }

            // Name used by SyncReservedItems for non-plant items. It comes from ObjectDetails when
            // the prefab has one, otherwise from the block manager's entry for the icon block.
            ObjectName = od != null ? od.ObjectName : Engine.BlockManager[ib.block.ID].Name;

            // Starting style. ValidByStyle accepts only ranges one cell tall under PlaneXZ.
            placementStyle = PlacementStyle.PlaneXZ;

            block = ib.block;

            // Only the owner broadcasts. Receivers are OthersBuffered, so later joiners replay the
            // call; the action type is sent as an int and the style as its enum name.
            if (IsOwner)
            {
                RPC("RpcInit", NetworkReceivers.OthersBuffered, block.ID, (int)ib.actionType, selectionStyle.ToString());
            }
        }

        /// <summary>
        /// Peer side of Init: rebuilds an icon from the block ID, restores the action type and then
        /// runs Init locally. The owner ignores its own echo, and because receivers are not owners,
        /// Init does not broadcast again.
        /// </summary>
        [BRPC]
        void RpcInit(ushort blockID, int actionType, string ss)
        {
            if (IsOwner)
            {
                return;
            }
            // Enum.Parse throws if the name sent does not match a SelectionStyle member.
            selectionStyle = (SelectionStyle)Enum.Parse(typeof(SelectionStyle), ss);
            block = new Block(blockID); 
            RecreateIconBehaviour();
            iconBehaviour.actionType = (ActionType)actionType;
            Init(iconBehaviour, selectionStyle);
        }

        /// <summary>
        /// Explicit filter blocks take priority. Otherwise every block of each listed category is
        /// gathered into one array. With neither, filters stays null, which ValidatePos treats as
        /// no filter.
        /// </summary>
        private void MakeFilters(IconBehaviour ib)
        {
            filters = null;

            if (ib.filters != null && ib.filters.Length > 0)
            {
                filters = ib.filters;
            }
            else if (ib.filterCategories != null && ib.filterCategories.Length > 0)
            {
                var blocks = new List<Block>();
                foreach (string cat in ib.filterCategories)
                {
                    var catBlks = Engine.BlockManager.GetBlocksOfCategory(cat);
                    blocks.AddRange(catBlks.Select(bd => new Block(bd.BlockID)));
                }
                filters = blocks.ToArray();
            }
        }


        /// <summary>
        /// Rebuilds the visual state after loading: icon and material, a removed stale preview,
        /// children recreated from childLocations, and children outside the range or erased deleted
        /// again. On the server owner it also reconnects finish handlers and flags the state for
        /// broadcast.
        /// </summary>
        public void PostDeserialize()
        {
            RecreateIconBehaviour();

            // A saved preview would otherwise remain as a visible stray child, so it is destroyed
            // by its name.
            var placementGoT = transform.FindChildRecursive("PlacementObject");
            if (placementGoT != null)
            {
                Destroy(placementGoT.gameObject);
            }

            foreach (Coordinate c in childLocations)
            {
                CreateChildObject(c);
            }
            

            // Reapplies the material made during this load to every child.
            foreach(var kvp in childObjects)
            {
                kvp.Value.GetComponentInChildren<MeshRenderer>().sharedMaterial = childMaterial;
            }
            DestroyUnneededChildren();

            // Any transform child named like a child but not owned by childObjects is destroyed.
            // The objects are gathered first and destroyed afterwards.
            List<GameObject> toDelete = new List<GameObject>();
            foreach (Transform child in transform)
            {
                if(child.gameObject.name.Contains("Child") && !childObjects.ContainsValue(child.gameObject))
                {
                    toDelete.Add(child.gameObject);
                }
            }
            toDelete.ForEach(d => Destroy(d));
            var od = childPrefab.GetComponent<ObjectDetails>();
            ObjectName = od != null ? od.ObjectName : Engine.BlockManager[iconBehaviour.block.ID].Name;
            // Reattaches OnWorkFinished to each restored action, so finished work still removes
            // its child and can end the selection. Setting syncDeserialize lets NetworkInitialized
            // tell the other peers.
            if (IsServerOwner)
            {
                foreach(var kvp in actions)
                {
                    OnWorkFinished(kvp.Key, kvp.Value);
                }
                syncDeserialize = true;
            }
        } 

        /// <summary>
        /// Runs on the other peers with the owner's block and style, so they rebuild the same
        /// children locally.
        /// </summary>
        [BRPC]
        void RpcPostDeserialize(ushort blockID, string ss)
        {
            selectionStyle = (SelectionStyle)Enum.Parse(typeof(SelectionStyle), ss);
            block = new Block(blockID);
            PostDeserialize();
        }

        /// <summary>
        /// Does nothing when an icon already exists. Otherwise it builds the icon from the block,
        /// then rebuilds the filters and the material. Block ID 0 takes its texture from the
        /// MineSelectionMaterial resource instead of the icon. The colour is the icon colour times
        /// the material's own colour.
        /// </summary>
        private void RecreateIconBehaviour()
        {
            if (iconBehaviour == null)
            {
                iconBehaviour = gameObject.AddComponent<IconBehaviour>();
                iconBehaviour.block = block;
                iconBehaviour.Recreate(new StreamingContext());
                MakeFilters(iconBehaviour);

                childMaterial = Instantiate(Controls.Instance.selectionMaterial);
                if (block.ID == 0)
                {
                    childMaterial.mainTexture = Resources.Load<Material>("MineSelectionMaterial").mainTexture;
                }
                else
                {
                    childMaterial.mainTexture = iconBehaviour.material.mainTexture;
                }
                childMaterial.color = iconBehaviour.material.color * childMaterial.color;
            }
        }

        /// <summary>
        /// Turns the preview into a dummy object but keeps its ObjectDetails, which Init and
        /// ValidatePlaceholder still read.
        /// </summary>
        private void RemoveComponents(GameObject go)
        {
            Engine.ConvertToDummyObject(go, typeof(ObjectDetails));
        }

        /// <summary>
        /// Owner-side housekeeping every two seconds, skipped until setup is done and the scene is
        /// ready. A server or offline game checks locally. A client asks the server to check, but
        /// only when the mode would already allow removal.
        /// </summary>
        void Update()
        {
            if (!IsSetup)
            {
                return;
            }
            if (!IsOwner)
            {
                return;
            }
            if (!GameManager.SceneReady)
            {
                return;
            }
            checkTimer += Time.deltaTime;
            if(checkTimer >= 2.0f)
            {
                checkTimer = 0.0f;

                // A null primary socket is treated like the server, so the check also runs in
                // single-player.
                if (Networking.PrimarySocket == null || Networking.PrimarySocket.IsServer)
                {
                    RemoveIfFinished(false);
                }
                else
                {
                    if (Mode == SelectionMode.Complete
                    || (Controls.Instance.ActiveSelection != this && Mode == SelectionMode.Place))
                    {
                        RPC("RpcRemoveIfFinished", NetworkReceivers.Server);
                    }
                }
            }
        }

        /// <summary>
        /// Uses force, so the server does not repeat the mode checks the client already passed.
        /// </summary>
        [BRPC]
        void RpcRemoveIfFinished()
        {
            RemoveIfFinished(true);
        }

        /// <summary>
        /// One input step for the owner: handle clicks, then in Place mode move the preview to the
        /// picked cell plus PositionOffset. Outside AtBlock the preview sits one cell along the hit
        /// face: a hit at (3,5,7) with dir (0,1,0) places it at cell (3,6,7).
        /// </summary>
        public void Updater()
        {
           
            if (destroyed)
            {
                return;
            }
            if (!IsOwner)
            {
                return;
            }
            ProcessInput();
            
            if(selectionMode == SelectionMode.Place)
            { 
                if (GetBlockAtCursor(out var hit, out var dir))
                {
                    if (!placementGO.activeSelf)
                    {
                        // Called as a plain method, so only the local preview is shown.
                        RpcTogglePlacementGO(true);
                    }
                    placementGO.transform.position = (blockMode == BlockMode.AtBlock ? hit.ToVector3() : (hit + dir).ToVector3()) + PositionOffset;
                }
            }
        }

        /// <summary>
        /// Maps a face direction to a yaw: Left gives 90, Right 270, Forward 180, and Backward or
        /// any other direction 0.
        /// </summary>
        int ComputeLadderRotation(Coordinate dir)
        {
            int rot = 0;
            if (dir == Coordinate.Left)
            {
                rot = 90;
            }
            else if (dir == Coordinate.Right)
            {
                rot = 270;
            }
            else if (dir == Coordinate.Forward)
            {
                rot = 180;
            }
            else if (dir == Coordinate.Backward)
            {
                rot = 0;
            }
            return rot;
        }

        /// <summary>
        /// Tints every mesh under the preview's Meshes child: white times the selection colour when
        /// valid, red times it when not. Renderer.material gives each renderer its own instance, so
        /// the shared material is untouched.
        /// </summary>
        [BRPC]
        void TogglePlacementColour(bool valid)
        {
            if(placementGO != null)
            {
                var meshes = placementGO.transform.FindChildRecursive("Meshes");
                var mrs = meshes.GetComponentsInChildren<MeshRenderer>();
                foreach(var mr in mrs)
                {
                    mr.material.color = valid ? Color.white * childMaterial.color : Color.red * childMaterial.color;
                }
            }
        }

        [BRPC]
        void SyncPlacementGOPosition(Vector3 pos)
        {
            if (placementGO != null)
            {
                placementGO.transform.position = pos;
            }
        }

        /// <summary>
        /// Offset from a cell coordinate to where the preview is drawn. Plant, Mine, Till, Quarry
        /// and Zone add 0.51 upward on top of the half-cell offset; other actions use the half-cell
        /// offset alone.
        /// </summary>
        public Vector3 PositionOffset
        {
            get => (IconBehaviour.actionType == ActionType.Plant || IconBehaviour.actionType == ActionType.Mine ||
                    IconBehaviour.actionType == ActionType.Till || IconBehaviour.actionType == ActionType.Quarry || IconBehaviour.actionType == ActionType.Zone) ? (HelperMethods.HalfVector3 + (Vector3.up * 0.51f)) : HelperMethods.HalfVector3;
        }

        /// <summary>
        /// Walks the cells returned for the cursor ray, skipping cells above terrain height or
        /// outside the world. An empty cell not holding another selection's child is remembered as
        /// initPos and passed over. The first solid cell, or an empty cell claimed by another
        /// selection, becomes the hit, with dir equal to initPos minus the hit. For example, empty
        /// (3,6,7) followed by solid (3,5,7) gives dir (0,1,0).
        /// </summary>
        bool GetBlockAtCursor(out Coordinate hit, out Coordinate dir)
        {
            Ray r = Controls.Instance.CurrentCamera.ScreenPointToRay(Input.mousePosition);
            var blocks = Picking.GetCellsOnRay(r, 4000);
            // Before any empty cell has been seen, initPos is the ray origin's cell, so a hit on
            // the first cell measures dir from the camera.
            Coordinate initPos = r.origin.VectorMidPointRound().ToCoordinate();
            // Other selections' children are only searched when at least one other selection
            // exists.
            bool otherInSelection = false;
            foreach(var selection in selections)
            {
                if(selection != this)
                {
                    otherInSelection = true;
                    break;
                }
            }
            bool checkOther = otherInSelection && selections.Count > 0;
            foreach (var block in blocks)
            {
                if (block.Y > GameManager.Instance.TerrainHeight)
                {
                    continue;
                }
                if (!Engine.InWorld(block))
                {
                    continue;
                }
                if (Engine.TerrainEntity[block].Empty)
                {
                    bool inSel = false;
                    if (checkOther)
                    {
                        foreach (var selection in selections)
                        {
                            if (selection == this || selection.Destroyed)
                            {
                                continue;
                            }
                            if (selection.childObjects.ContainsKey(block))
                            {
                                inSel = true;
                                break;
                            }
                        }
                    }
                    if (!inSel)
                    {
                        initPos = block;
                        continue;
                    }
                }
                hit = block;
                dir = initPos - block;
                return true;
            }
            // With no hit, both outputs are default coordinates and the result is false.
            hit = new Coordinate();
            dir = new Coordinate();
            return false;

        }

        /// <summary>
        /// Public entry used by CancelWork on every non-erase selection. Only the owner acts.
        /// </summary>
        public void EraseChild(Coordinate loc)
        {
            if (!IsOwner)
            {
                return;
            }
            EraseChildAt(loc);
        }

        /// <summary>
        /// Removes the child, records the cell in erasedChildren so later drags do not recreate it,
        /// and on the server updates reserved items. It also cancels and destroys any action at
        /// that cell, then checks whether the selection is finished.
        /// </summary>
        private void EraseChildAt(Coordinate loc)
        {
            if (childObjects.ContainsKey(loc))
            {
                childLocations.Remove(loc);
                UnityEngine.Object.Destroy(childObjects[loc]);
                erasedChildren.Add(loc);
                childObjects.Remove(loc);
                if (Networking.PrimarySocket.IsServer)
                {
                    SetAssideItems(childObjects.Count);
                    if (actions.TryGetValue(loc, out var ba))
                    {
                        ba.CancelAction();
                        UnityEngine.Object.Destroy(ba.gameObject);
                        RemoveIfFinished(false);
                    }
                }
            }
        }

        /// <summary>
        /// The coordinate arrives packed as bytes through ForgeHelper.
        /// </summary>
        [BRPC]
        void RpcErase(byte[] data)
        {
            var loc = ForgeHelper.ConvertFromByteArray<Coordinate>(data);
            EraseChildAt(loc);
        }

        /// <summary>
        /// Spawns a child at the cell centre and records it in both maps, then highlights it and
        /// gives it the shared material. Plant children are shifted back by the half offset to the
        /// cell corner; Mine, Till, Quarry and Zone children are raised 0.51. Dictionary.Add throws
        /// on a cell that already has a child, so callers check ContainsKey first.
        /// </summary>
        void CreateChildObject(Coordinate position, GameObject prefab = null)
        {
            var go = prefab ?? childPrefab;
            if (go == null)
            {
                Debug.Log("Selection Child null: " + iconBehaviour.block.ID + " " + iconBehaviour.actionType);
            }
            var newChild = Instantiate(go);
            newChild.tag = "SelectionChild";
            // Parenting keeps local values, and the world position is set right after.
            newChild.transform.SetParent(gameObject.transform, false);
            newChild.SetActive(true);

            newChild.SetComponentsRecursive(true);
            // The name starts with Child, which PostDeserialize uses to find untracked leftovers.
            newChild.name = "Child " + position;

            newChild.transform.position = position.ToVector3() + HelperMethods.HalfVector3;
            childObjects.Add(position, newChild);
            childLocations.Add(position);
            var highlightManager = newChild.GetOrAddComponent<HighlightManager>();
            highlightManager.On(FlatColours.Thunderbird, "Selection");
            var mr = newChild.GetComponentInChildren<MeshRenderer>();
            mr.sharedMaterial = childMaterial;
            if (iconBehaviour.actionType == ActionType.Plant)
            {
                newChild.transform.position -= HelperMethods.HalfVector3;
            }
            else if(IconBehaviour.actionType == ActionType.Mine || IconBehaviour.actionType == ActionType.Till
                || IconBehaviour.actionType == ActionType.Quarry || IconBehaviour.actionType == ActionType.Zone)
            {
                newChild.transform.position += (Vector3.up * 0.51f);
            }
        }

        /// <summary>
        /// Non-owners add a child for the cell if they lack one. ConfirmClients sends one of these
        /// per child.
        /// </summary>
        [BRPC]
        void RpcCreate(byte[] data)
        {
            if (IsOwner)
            {
                return;
            }
            var loc = ForgeHelper.ConvertFromByteArray<Coordinate>(data);
            if (!childObjects.ContainsKey(loc))
            {
                CreateChildObject(loc);
            }
        }

        /// <summary>
        /// Removes the child first, which can trigger RemoveIfFinished, then spawns one from
        /// newPrefab. childPrefab is unchanged, so only this cell uses the new prefab.
        /// </summary>
        public void ReplaceChild(Coordinate loc, GameObject newPrefab)
        {
            RemoveChildAt(loc);
            CreateChildObject(loc, newPrefab);
        }

        /// <summary>
        /// Checks whether cell c may join the selection; all conditions must hold. In AtBlock mode
        /// the target must be solid unless the action is Erase, Destroy, Zone, Mine or Quarry, and
        /// it must match any filter. In the other mode the cell must be empty; with no filter, no
        /// other live selection may use it. With a filter, the block below must be listed, or
        /// another listed selection must hold a child below, which allows stacking on pending
        /// placements.
        /// </summary>
        bool ValidatePos(Coordinate c)
        {
            Block currentBlock = Engine.TerrainEntity[c];
            Block blockBelow = Engine.TerrainEntity[c + Coordinate.Down];

            bool emptyBlock;
            bool filterCondition;
            if (blockMode is BlockMode.AtBlock)
            {
                bool emptyOrDeletion = iconBehaviour.actionType == ActionType.Erase || iconBehaviour.actionType == ActionType.Destroy || iconBehaviour.actionType == ActionType.Zone ||
                    iconBehaviour.actionType == ActionType.Mine || iconBehaviour.actionType == ActionType.Quarry || !currentBlock.Empty;
                emptyBlock = emptyOrDeletion  || (iconBehaviour.actionType == ActionType.Mine || iconBehaviour.actionType == ActionType.Quarry);
                filterCondition = filters == null || filters.Length == 0 || filters.Contains(currentBlock);
            }
            else
            {
                emptyBlock = currentBlock.Empty;
                if (filters == null)
                {
                    filterCondition = !selections.Any(s => s != this && !s.Destroyed && s.UsedBlocks.Contains(c));
                }
                else
                {
                    bool containsBlockBelow = filters.Contains(blockBelow);
                    bool anySelections = selections.Any(s => s != this && !s.Destroyed && filters.Contains(s.iconBehaviour.block) && s.ChildObjects.Contains(c + Coordinate.Down));
                    filterCondition = containsBlockBelow || anySelections;
                }
            }
            return emptyBlock && filterCondition;
        }

        /// <summary>
        /// Turns the preview to rot degrees on each receiver.
        /// </summary>
        [BRPC]
        void RpcRotatePlacement(int rot)
        {
            RotateChild(placementGO, rot);
        }


        /// <summary>
        /// Turns every child to the same absolute yaw.
        /// </summary>
        [BRPC]
        void RotateChildren(int rot)
        {
            foreach(GameObject go in childObjects.Values)
            {
                RotateChild(go, rot);
            }
        }

        /// <summary>
        /// Rotates to an absolute yaw rather than by an amount: the current yaw is read and only
        /// the difference is applied. A rotation point at 90 turned to 270 gets a delta of 180. The
        /// pivot is the object position plus the half offset.
        /// </summary>
        void RotateChild(GameObject go, int rotationDegrees)
        {
            if (!allowRotate) return;
            float currentRot = go.FindRotationPoint().rotation.eulerAngles.y;
            float delta = rotationDegrees - currentRot;
            if(delta != 0)
            {
                go.FindRotationPoint().RotateAround(go.transform.position + HelperMethods.HalfVector3, Vector3.up, delta);
            }
        }


        /// <summary>
        /// Click-and-drag state machine for the owner. A press in Place either completes an
        /// AutoColumn or places the first cell and picks the next mode. Holding the button in Scale
        /// keeps recomputing the range. Releasing ends it, except in a Wall second pass, where the
        /// range follows the cursor with the button up until the next click finishes it.
        /// </summary>
        void ProcessInput()
        {
            
            if (Input.GetMouseButtonDown(0))
            {
                if (selectionMode == SelectionMode.Place)
                {
                    // AutoColumn completes on the click itself if enough items exist for the
                    // current range.
                    if (placementStyle == PlacementStyle.AutoColumn)
                    {
                        if (ValidQuantity(selectionRange))
                        {
                            if (IsOwner)
                            {
                                SetAssideItems(childObjects.Count);
                            }
                            selectionMode = SelectionMode.Complete;
                        }
                    }
                    else
                    {
                        if (GetBlockAtCursor(out var hit, out var dir))
                        {
                            Coordinate pos = blockMode == BlockMode.AtBlock ? hit : hit + dir;
                            var size = new CoordinateRange(pos, pos);
                            
                            // The first cell must pass the block rules and the item count, and
                            // must not overlap another selection.
                            if (ValidatePos(pos) && ValidQuantity(size) && !OverlapsOtherSelection(size))
                            {
                                CreateChildObject(pos);
                                selectionRange = new CoordinateRange(pos, pos);
                                // Non-Single styles go to Scale for Freeform or Confirm otherwise;
                                // Single completes at once. The modifier checks below may still
                                // override this.
                                if (placementStyle != PlacementStyle.Single)
                                {
                                    selectionMode = selectionStyle == SelectionStyle.Freeform ? SelectionMode.Scale : SelectionMode.Confirm;
                                }
                                else
                                {
                                    if (placementStyle == PlacementStyle.Single || selectionStyle == SelectionStyle.Freeform)
                                    {
                                        selectionMode = SelectionMode.Complete;
                                    }
                                }
                                RpcTogglePlacementGO(false);
                                if (IsOwner)
                                {
                                    SetAssideItems(childObjects.Count);
                                }

                                // LeftAlt with a line, column or range style switches to a Wall
                                // second pass and keeps dragging. Without LeftAlt the style
                                // becomes Slab. LeftShift, or any of Till, Mine, Plant, Quarry and
                                // Zone, also keeps dragging, starting a Column at its first pass.
                                // If neither applied, the selection completes as a single cell.
                                bool next = false;
                                if (Input.GetKey(KeyCode.LeftAlt))
                                {
                                    if (placementStyle.In(PlacementStyle.Column, PlacementStyle.Line, PlacementStyle.LineOrColumn, PlacementStyle.Range))
                                    {
                                        selectionStyle = SelectionStyle.Wall;
                                        selectionPass = SelectionPass.Second;
                                        next = true;
                                    }
                                }
                                else
                                {
                                    selectionStyle = SelectionStyle.Slab;
                                }
                                if (Input.GetKey(KeyCode.LeftShift) || iconBehaviour.actionType == ActionType.Till || iconBehaviour.actionType == ActionType.Mine
                                    || iconBehaviour.actionType == ActionType.Plant || iconBehaviour.actionType == ActionType.Quarry || iconBehaviour.actionType == ActionType.Zone)
                                {
                                    selectionPass = placementStyle == PlacementStyle.Column ? SelectionPass.First : SelectionPass.Second;
                                    next = true;
                                }
                                if(!next)
                                {
                                    selectionPass = SelectionPass.Second;
                                    selectionMode = SelectionMode.Complete;
                                }
                            }
                        }
                    }
                }
                else if (selectionMode == SelectionMode.Scale)
                {
                    // A new press during a Wall second pass ends the selection.
                    if (SelectionStyle == SelectionStyle.Wall && selectionPass == SelectionPass.Second)
                    {
                        GotoNextMode();
                    }
                }
            }
            else if (Input.GetMouseButton(0))
            {
                // While held, a Wall second pass on a non-Column style advances immediately unless
                // Alt was just applied; otherwise the range follows the cursor.
                if (selectionMode == SelectionMode.Scale)
                {
                    bool next = false;
                    if (Input.GetKey(KeyCode.LeftAlt) && placementStyle.In(PlacementStyle.Column, PlacementStyle.Line, PlacementStyle.LineOrColumn, PlacementStyle.Range))
                    {
                        selectionStyle = SelectionStyle.Wall;
                        selectionPass = SelectionPass.Second;
                        next = true;
                    }
                    if (SelectionStyle == SelectionStyle.Wall && selectionPass == SelectionPass.Second && placementStyle != PlacementStyle.Column && !next)
                    {
                        GotoNextMode();
                    }
                    else
                    {
                        ComputeSelection();
                    }
                }
            }
            else
            {
                // With the button up, a Wall second pass keeps tracking the cursor; any other
                // Scale selection advances to its next mode.
                if (selectionMode == SelectionMode.Scale)
                {
                    bool next = false;
                    if (Input.GetKey(KeyCode.LeftAlt) && placementStyle.In(PlacementStyle.Column, PlacementStyle.Line, PlacementStyle.LineOrColumn, PlacementStyle.Range))
                    {
                        selectionStyle = SelectionStyle.Wall;
                        selectionPass = SelectionPass.Second;
                        next = true;
                    }
                    if (SelectionStyle == SelectionStyle.Wall && selectionPass == SelectionPass.Second && placementStyle != PlacementStyle.Column && !next)
                    {
                        ComputeSelection();
                    }                    
                    else
                    {
                        GotoNextMode();
                    }
                }
            }
        }
        [BRPC]
        void RpcTogglePlacementGO(bool value)
        {
            if (placementGO != null)
            {
                placementGO.SetActive(value);
            }
        }

        /// <summary>
        /// Only applies a cursor cell whose new range passes every size check. The children are
        /// then synced to the new range, and reservation and the change event fire only when the
        /// range size differs, so a shifted range of the same size stays quiet.
        /// </summary>
        void ComputeSelection()
        {
            if (ComputeWorldCursor(out var hit) && ValidateSelectionSize(hit))
            {
                var oldrange = selectionRange;
                selectionRange = ComputeUpdatedRange(hit);
                DestroyUnneededChildren();
                CreateRequiredChildren();
                var dirty = oldrange.Size != selectionRange.Size;
                if (dirty)
                {
                    SetAssideItems(childObjects.Count);
                    OnSelectionChanged(this);
                }
            }
        }

        /// <summary>
        /// Wall selections need two passes before Complete; every other style completes in one
        /// step.
        /// </summary>
        void GotoNextMode()
        {
            if (selectionStyle == SelectionStyle.Wall)
            {
                switch (selectionPass)
                {
                    case SelectionPass.First:
                        selectionPass = SelectionPass.Second;
                        break;
                    case SelectionPass.Second:
                        selectionMode = SelectionMode.Complete;
                        break;
                }
            }
            else
            {
                selectionMode = SelectionMode.Complete;
            }
        }

        /// <summary>
        /// Only Plant selections reserve items, and only when the count has changed. A Complete
        /// selection reaching zero children leaves the reservation as it is, which also covers
        /// DestroySelection asking to return items.
        /// </summary>
        void SetAssideItems(int childCount)
        {
            if (iconBehaviour != null &&
            iconBehaviour.actionType == ActionType.Plant && childCount != lastCount)
            {
                if (childCount == 0 && selectionMode == SelectionMode.Complete)
                {
                    return;
                }
                if (IsOwner)
                {
                    SyncReservedItems(childCount);
                }
            }
        }

        /// <summary>
        /// Takes or returns the count difference of the named item and stores the new count. For
        /// Plant the seed name is used; otherwise ObjectName.
        /// </summary>
        [BRPC]
        void SyncReservedItems(int childCount)
        {
            if (iconBehaviour == null)
            {
                return;
            }
            var name = iconBehaviour.actionType == ActionType.Plant ? GetSeedName() : ObjectName; 
            int delta = childCount - lastCount;
            if (delta > 0)
            {
                Engine.GlobalInventory.TakeItem(Engine.BlockManager.CreateBlock(name).ID, delta);
            }
            else if(delta < 0)
            {
                Engine.GlobalInventory.AddToInventory(Engine.BlockManager.CreateBlock(name).ID, -delta);
            }
            lastCount = childCount;
        }

        /// <summary>
        /// Finds the first biome plant whose seed yield is named like this selection's block and
        /// caches it. Because the match compares names, the returned seed name equals the block's
        /// own name. First throws InvalidOperationException when no plant matches.
        /// </summary>
        string GetSeedName()
        {
            if (plant == null)
            {
                GameObject plantg = FindObjectOfType<BiomeManager>().Biomes.SelectMany(b => b.Plants).First(p =>
                {
                    Plant plant = p.GetComponent<Plant>();
                    if (plant.SeedYield != null)
                    {
                        return plant.SeedYield.blockName == Engine.BlockManager[this.block.ID].Name;
                    }
                    return false;
                });
                this.plant = plantg.GetComponent<Plant>();
            }
            return plant.SeedYield.blockName;
        }

        /// <summary>
        /// Tests the preview's footprint. Every collider cell must be empty. If the object is
        /// grounded (no ObjectDetails, or PlacedOnGround), each cell in the layer just below the
        /// lowest row that sits directly under a footprint cell must be solid or used by another
        /// selection. A preview without an EntityVolume always passes.
        /// </summary>
        bool ValidatePlaceholder(Coordinate pos)
        {
            var ev = placementGO.GetComponent<EntityVolume>();
            if (ev == null)
            {
                return true;
            }
            var coords = ev.ComputeColliderCoords().ToArray();
            bool freePos = true;
            foreach (var v in coords)
            {
                if (!Engine.TerrainEntity[v].Empty)
                {
                    freePos = false;
                    break;
                }
            }

            var od = placementGO.GetComponent<ObjectDetails>();
            if (freePos)
            {
                if (od == null || od.PlacedOnGround)
                {
                    Coordinate.GetMinMax(coords, out var min, out var max);
                    var minb = new Coordinate(min.X, min.Y - 1, min.Z);
                    var maxb = new Coordinate(max.X, min.Y - 1, max.Z);
                    var bottom = new CubicIterator(minb, maxb);
                    foreach (var block in bottom)
                    {
                        if (coords.Contains(block + Coordinate.Up))
                        {
                            if (Engine.TerrainEntity[block].Empty
                                && !selections.Any(s => s != this && !s.Destroyed && s.UsedBlocks.Contains(block)))
                            {
                                freePos = false;
                                break;
                            }
                        }
                    }
                }
            }
            return freePos;
        }

        /// <summary>
        /// Builds the candidate range and rejects it if either end reaches Y 32. It then checks
        /// item count, shape, block rules and overlap in that order, stopping at the first failure.
        /// </summary>
        private bool ValidateSelectionSize(Coordinate hitPos)
        {
            var size = ComputeUpdatedRange(hitPos);
            if(size.Start.Y >= 32 || size.End.Y >= 32)
            {
                return false;
            }
            return ValidQuantity(size)
                && ValidByStyle(size)
                && MeetsFilterCriteria(size)
                && !OverlapsOtherSelection(size);
        }

        /// <summary>
        /// AutoColumn ranges grow down from the hit cell while cells are empty and not children of
        /// another selection. A hit at Y 10 with empty cells down to Y 7 and a solid block at Y 6
        /// gives (x,10,z) to (x,7,z). Other styles keep Start and move End to the hit.
        /// </summary>
        private CoordinateRange ComputeUpdatedRange(Coordinate hit)
        {
            if(placementStyle == PlacementStyle.AutoColumn)
            {
                Coordinate last = hit;
                for(int i = hit.Y; i >= 0; i--)
                {
                    var cur = new Coordinate(hit.X, i, hit.Z);
                    if (Engine.TerrainEntity[cur].Empty && !selections.Any(s => s != this && s.ChildObjects.Contains(cur)))
                    {
                        last = cur;
                    }
                    else
                    {
                        break;
                    }                    
                }
                return new CoordinateRange(hit, last);
            }
            else
            {
                return new CoordinateRange(selectionRange.Start, hit);
            }
        }

        private bool ValidQuantity(CoordinateRange size)
        {
            if (iconBehaviour.actionType == ActionType.Plant)
            {
                // Outside AutoColumn the erased counts cancel, so the quantity is the growth in
                // volume. Growing from 2x1x2 (4) to 3x1x2 (6) needs 2 more items. A shrink or no
                // change needs nothing.
                var quantity = placementStyle == PlacementStyle.AutoColumn ? size.Size.Volume() : size.Size.Volume() - erasedChildren.Count - (selectionRange.Size.Volume() - erasedChildren.Count);
                if (quantity > 0)
                {
                    // With a positive stock the need must fit within it. With zero or less in
                    // stock, a positive need is always rejected.
                    var qty = IconBehaviour.GetQty(iconBehaviour.block);
                    if(qty > 0)
                    {
                        return qty >= quantity;
                    }
                    else
                    {
                        return quantity <= qty;
                    }
                }
                else
                {
                    return true;
                }                
            }
            return true;
        }

        /// <summary>
        /// Range is unrestricted. Single must be 1x1x1. Line must be one tall and one wide on X or
        /// Z. LineOrColumn must be one wide on two of the three axes. Column must be one wide on X
        /// and Z. PlaneXZ must be one tall. Any other style logs the object name and throws
        /// NotImplementedException.
        /// </summary>
        private bool ValidByStyle(CoordinateRange size)
        {
            bool valid = false;
            if (placementStyle == PlacementStyle.Range)
            {
                valid = true;
            }
            else if (placementStyle == PlacementStyle.Single)
            {
                if (size.Size.X == 1 && size.Size.Y == 1 && size.Size.Z == 1)
                {
                    valid = true;
                }
            }
            else if (placementStyle == PlacementStyle.Line)
            {
                if (size.Size.Y == 1 && ((size.Size.X == 1 && size.Size.Z >= 1) || (size.Size.Z == 1 && size.Size.X >= 1)))
                {
                    valid = true;
                }
            }
            else if (placementStyle == PlacementStyle.LineOrColumn)
            {
                if (size.Size.X == 1 && size.Size.Y == 1 && size.Size.Z >= 1 ||
                size.Size.X == 1 && size.Size.Z == 1 && size.Size.Y >= 1 ||
                size.Size.Y == 1 && size.Size.Z == 1 && size.Size.X >= 1)
                {
                    valid = true;
                }
            }
            else if (placementStyle == PlacementStyle.Column)
            {
                valid = size.Size.X == 1 && size.Size.Z == 1;
            }
            else if (placementStyle == PlacementStyle.PlaneXZ)
            {
                valid = size.Size.Y == 1;
            }
            else
            {
                Debug.Log("Not placeable object -> " + childPrefab.GetComponent<ObjectDetails>().ObjectName);
                throw new NotImplementedException(placementStyle.ToString());
            }
            return valid;
        }

        /// <summary>
        /// Every cell of the range must pass ValidatePos, stopping at the first failure. Erase and
        /// Destroy skip the check, since they act on whatever is there.
        /// </summary>
        private bool MeetsFilterCriteria(CoordinateRange newRange)
        {
            if (iconBehaviour.actionType == ActionType.Erase || iconBehaviour.actionType == ActionType.Destroy)
            {
                return true;
            }
            bool meetsCriteria = true;
            var cubicIter = new CubicIterator(newRange);
            foreach (var c in cubicIter)
            {
                if (!ValidatePos(c))
                {
                    meetsCriteria = false;
                    break;
                }
            }
            return meetsCriteria;
        }        

        /// <summary>
        /// Erase and Destroy may overlap anything. Otherwise an overlap is any other live selection
        /// with a child cell inside the range, or a Single selection whose child's collider cells
        /// fall within it. A Single selection without children or collider data counts as no
        /// overlap.
        /// </summary>
        private bool OverlapsOtherSelection(CoordinateRange newRange)
        {
            if(iconBehaviour.actionType == ActionType.Erase || iconBehaviour.actionType == ActionType.Destroy)
            {
                return false;
            }
            return selections.Any(s =>
            {
                if(s != this && !s.Destroyed)
                {
                    if (s.childLocations.Any(newRange.Contains))
                    {
                        return true;
                    }
                    if(s.placementStyle == PlacementStyle.Single)
                    {
                        if (s.childObjects.Count > 0)
                        {
                            GameObject childGo = s.childObjects.Values.FirstOrDefault(c => c != null);
                            if (childGo == null)
                            {
                                return false;
                            }
                            var childGoEV = childGo.GetComponent<EntityVolume>();
                            if (childGoEV == null)
                            {
                                return false;
                            }
                            var childLoc = childGoEV.ComputeColliderCoords();
                            foreach (var loc in childLoc)
                            {
                                if (Coordinate.Within(newRange.Start, newRange.End, loc))
                                {
                                    return true;
                                }
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                return false;
            });
        }

        /// <summary>
        /// Deletes children outside the range and children on erased cells. The keys are collected
        /// first because removing entries while enumerating the dictionary would throw. A cell
        /// listed twice is harmless, since RemoveChildAt ignores missing keys.
        /// </summary>
        private void DestroyUnneededChildren()
        {
            List<Coordinate> toDelete = new List<Coordinate>();
            foreach(var kvp in childObjects)
            {
                if (selectionRange.Contains(kvp.Key))
                {
                    continue;
                }
                toDelete.Add(kvp.Key);
            }
            foreach(var c in erasedChildren)
            {
                if (childObjects.ContainsKey(c))
                {
                    toDelete.Add(c);
                }
            }
            foreach(var d in toDelete)
            {
                RemoveChild(d);
            }
        }

        private void RemoveChild(Coordinate c)
        {
            RemoveChildAt(c);
        }
        
        /// <summary>
        /// Network form of RemoveChildAt taking a packed coordinate.
        /// </summary>
        [BRPC]
        void RemoveChildAt(byte[] data)
        {
            Coordinate c = ForgeHelper.ConvertFromByteArray<Coordinate>(data);
            RemoveChildAt(c);
        }
        /// <summary>
        /// Untracks the object's details, destroys it and drops it from both maps, then checks
        /// whether the selection is finished. Removing the last child of a complete selection can
        /// therefore destroy the whole selection.
        /// </summary>
        private void RemoveChildAt(Coordinate c)
        {
            if (childObjects.TryGetValue(c, out GameObject go))
            {
                childLocations.Remove(c);

                var od = go.GetComponent<ObjectDetails>();
                if (od != null)
                {
                    od.UnTrack();
                }
                UnityEngine.Object.Destroy(go);

                childObjects.Remove(c);
                RemoveIfFinished(false);
            }
        }

        /// <summary>
        /// Adds children for range cells that have no child and are not erased. Erase, Destroy and
        /// AutoColumn fill every such cell. Other actions add one only where AtBlock meets a solid
        /// block with air above, or AtCursor meets an empty cell. For example, a buried AtBlock
        /// cell is skipped.
        /// </summary>
        private void CreateRequiredChildren()
        {
            var cubicIter = new CubicIterator(selectionRange);
            foreach (var c in cubicIter)
            {
                if (!erasedChildren.Contains(c) && !childObjects.ContainsKey(c))
                {
                    if (iconBehaviour.actionType != ActionType.Erase && iconBehaviour.actionType != ActionType.Destroy && placementStyle != PlacementStyle.AutoColumn)
                    {
                        if (blockMode != BlockMode.AtBlock || Engine.TerrainEntity[c].Empty || !Engine.TerrainEntity[c + Coordinate.Up].Empty)
                        {
                            if (blockMode != BlockMode.AtCursor || !Engine.TerrainEntity[c].Empty)
                            {
                                continue;
                            }
                        }
                    }
                    CreateChildObject(c);
                }
            }
        }

        /// <summary>
        /// Tears down the selection on every peer, this one included. Inside DestroySelection,
        /// Destroy calls with a GameObject resolve to Unity's object destruction rather than this
        /// overload.
        /// </summary>
        public void Destroy(bool returnItems)
        {
            RPC("DestroySelection", NetworkReceivers.All, returnItems);
        }
        /// <summary>
        /// Runs once per peer, guarded by destroyed. The server returns reserved items when asked,
        /// then the selection leaves the registry and its preview and children are destroyed; the
        /// owner also network-destroys the object itself.
        /// </summary>
        [BRPC]
        private void DestroySelection(bool returnItems)
        {
            if (!destroyed)
            {
                destroyed = true;
                if (returnItems && Networking.PrimarySocket.IsServer)
                {
                    SetAssideItems(0);
                }
                Destroy(placementGO);
                selections.Remove(this);
                foreach (var child in childObjects.Values)
                {
                    Destroy(child);
                }
                if (IsOwner)
                {
                    ForgeHelper.NetworkDestroy(gameObject);
                }
            }
        }


        [JsonIgnore]
        public bool Confirmed
        {
            get => confirmed; private set => confirmed = value;
        }



        /// <summary>
        /// Compares the current children with the previous snapshot. Confirm gets cells that are
        /// newly active and cancel gets cells no longer active. For example, previous {A,B} and
        /// current {B,C} give confirm {C} and cancel {A}. The current snapshot is then stored. A
        /// destroyed selection confirms nothing. Every call marks the selection Confirmed.
        /// </summary>
        void GetSelectionSet(out Coordinate[] confirm, out Coordinate[] cancel)
        {
            if (!destroyed)
            {
                SelectionSnapshot snap = new SelectionSnapshot(ChildObjects.ToArray());
                var active = snap.ActiveChildren;
                cancel = new Coordinate[0];
                if (previousSnapshot != null)
                {
                    var toErase = previousSnapshot.ActiveChildren.ToArray();
                    cancel = toErase.Remove(active).ToArray();
                    active = active.Remove(toErase).ToArray();
                }
                confirm = active;
                previousSnapshot = snap;
            }
            else
            {
                confirm = new Coordinate[0];
                if (previousSnapshot != null)
                {
                    cancel = previousSnapshot.ActiveChildren.Remove(previousSnapshot.ActiveChildren).ToArray();
                }
                else
                {
                    cancel = new Coordinate[0];
                }
            }
            Confirmed = true;
        }

        /// <summary>
        /// An owning client sends its children to the other peers and then asks the server to run
        /// Confirm, doing no local work. An owning server sends its children and then continues.
        /// After that, dev instant mode applies the cells at once and removes the selection;
        /// otherwise the action type decides between instant edits, cancelling, zones and queued
        /// work.
        /// </summary>
        [BRPC]
        public void Confirm()
        {
            if(NetworkingManager.Instance.OwningNetWorker != null && IsOwner && !Networking.PrimarySocket.IsServer)
            {
                StartCoroutine(ConfirmClients(false));
                return;
            }else
            if (NetworkingManager.Instance.OwningNetWorker != null && IsOwner && Networking.PrimarySocket.IsServer)
            {
                StartCoroutine(ConfirmClients(true));
            }
            if (Engine.DevConsole.InstantMode)
            {
                GetSelectionSet(out var confirm, out var cancel);
                InstantMake(confirm);
                CleanupSelection(true);
            }
            else
            {
                GetSelectionSet(out Coordinate[] confirm, out var cancel);
                if (IconBehaviour.actionType == ActionType.Destroy)
                {
                    InstantMake(confirm);
                }
                else if (IconBehaviour.actionType == ActionType.Erase)
                {
                    CancelWork(confirm);
                }
                else
                if (IconBehaviour.actionType == ActionType.Till)
                {
                    CreateFarmZone();
                }
                else if(IconBehaviour.actionType == ActionType.Quarry)
                {
                    CreateQuarryZone();
                }
                else if(IconBehaviour.actionType == ActionType.Zone)
                {
                    CreateNamedZone();

                }
                else
                {
                    CreateWork(confirm);
                    // When a starvation event is active, the kin nearest the cursor comments on
                    // the new mining work.
                    if(IconBehaviour.actionType == ActionType.Mine)
                    {
                        if (EventManager.Instance.IsEventActive<StarvationImminentEvent>())
                        {
                            Coordinate hit;
                            Coordinate dir;
                            HelperMethods.GetBlockAtCursorCollider(out hit, out dir);
                            GameObject closestKin = Attributes.KinInfo.AllKin.OrderBy(k => (k.transform.position - hit.ToVector3()).sqrMagnitude).First();
                            closestKin.GetComponent<SpeechManager>().Say("StarvationInvalidWork", new SpeechTag("worktype", "mining"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates an animal zone under the Zones object over the range and opens its management
        /// panel, then returns input to normal. No zone reference is kept, so RemoveIfFinished
        /// destroys a Zone selection on its next check.
        /// </summary>
        private void CreateNamedZone()
        {
            GameObject zonesG = GameObject.Find("Zones");
            GameObject zone = Instantiate(Resources.Load<GameObject>("AnimalZone"));
            zone.transform.SetParent(zonesG.transform, false);
            AnimalZoneManager zm = zone.GetComponent<AnimalZoneManager>();
            zm.SetZoneRange(selectionRange);

            Transform ui = Engine.Canvas.FindChild("UserInterface", true);
            GameObject anzmui = Instantiate(Resources.Load<GameObject>("AnimalZoneManagerUI"));
            anzmui.transform.SetParent(ui.transform, false);
            anzmui.GetComponent<AnimalZoneManagerUI>().Init(zm);
            Controls.Instance.InputMode = InputMode.Normal;
            TaskbarManager.Instance.GoHome();
        }

        /// <summary>
        /// The farm zone is stored so RemoveIfFinished waits for it to be tilled; the management
        /// panel also receives this selection.
        /// </summary>
        private void CreateFarmZone()
        {
            GameObject zonesG = GameObject.Find("Zones");
            GameObject farmZoneGO = Instantiate(Resources.Load<GameObject>("FarmZone"));
            farmZoneGO.transform.SetParent(zonesG.transform, false);
            farmingZone = farmZoneGO.GetComponent<FarmZoneManager>();
            farmingZone.SetZoneRange(selectionRange);


            Transform ui = Engine.Canvas.FindChild("UserInterface", true);
            GameObject farmingManagerUIGO = Instantiate(Resources.Load<GameObject>("FarmingManagerUI"));
            farmingManagerUIGO.transform.SetParent(ui.transform, false);

            farmingManagerUIGO.GetComponent<FarmingManager>().Init(farmingZone, this);
            Controls.Instance.InputMode = InputMode.Normal;
            TaskbarManager.Instance.GoHome();
        }

        /// <summary>
        /// The quarry zone is stored so RemoveIfFinished waits for its top layer; the management
        /// panel also receives this selection.
        /// </summary>
        private void CreateQuarryZone()
        {
            GameObject zonesG = GameObject.Find("Zones");
            GameObject quarryZoneGO = Instantiate(Resources.Load<GameObject>("QuarryZone"));
            quarryZoneGO.transform.SetParent(zonesG.transform, false);
            quarryZoneManager = quarryZoneGO.GetComponent<QuarryZoneManager>();
            quarryZoneManager.SetZoneRange(selectionRange);


            Transform ui = Engine.Canvas.FindChild("UserInterface", true);
            GameObject quarryManagerUIGO = Instantiate(Resources.Load<GameObject>("QuarryManagerUI"));
            quarryManagerUIGO.transform.SetParent(ui.transform, false);

            quarryManagerUIGO.GetComponent<Assets.Code.UI.ZoneManagement.QuarryManager>().Init(quarryZoneManager, this);
            Controls.Instance.InputMode = InputMode.Normal;
            TaskbarManager.Instance.GoHome();
        }

        /// <summary>
        /// Sends one create per frame for every child, iterating a copied array so changes to the
        /// dictionary do not affect the loop. A client sends Confirm to the server only after all
        /// creates are queued, so the server sees the children first.
        /// </summary>
        IEnumerator ConfirmClients(bool isServer)
        {
            KeyValuePair<Coordinate, GameObject>[] kvps = childObjects.ToArray();
            foreach (var kvp in kvps)
            {
                RPC("RpcCreate", NetworkReceivers.Others, ForgeHelper.ConvertToByteArray(kvp.Key));
                yield return null;
            }
            if (!isServer)
            {
                RPC("Confirm", NetworkReceivers.Server);
            }
        }

        /// <summary>
        /// For each cell: Mine skips cells that are already empty. Otherwise a command target is
        /// spawned with the action for the icon; Plant also gets the matching plant prefab. A work
        /// place with neighbouring locations is added, and the command is queued with the
        /// allocator. The action is recorded per cell with a finish handler. Cells confirmed
        /// earlier are excluded by the snapshot comparison, so each cell is added once.
        /// </summary>
        private void CreateWork(Coordinate[] toCreate)
        {
            
            foreach (var c in toCreate)
            {
                if (iconBehaviour.actionType == ActionType.Mine)
                {
                    if (Engine.TerrainEntity[c].Empty)
                    {
                        continue;
                    }
                }
                BaseAction action = null;
                GameObject commandTarget = null;
                commandTarget = Instantiate(Resources.Load<GameObject>("Command Target"));
                action = ActionAdder.AddAction(commandTarget, iconBehaviour.actionType);
                switch (iconBehaviour.actionType)
                {

                    case ActionType.Plant:
                        PlantAction pa = action as PlantAction;
                        GameObject plantg = Engine.BiomeManager.Biomes.SelectMany(b => b.Plants).First(p =>
                        {
                            Plant plant = p.GetComponent<Plant>();
                            if (plant.SeedYield != null)
                            {
                                return plant.SeedYield.blockName == Engine.BlockManager[iconBehaviour.block.ID].Name;
                            }
                            return false;
                        });
                        pa.SetPlantDetail(plantg, true);
                        break;
                }

                commandTarget.transform.SetParent(transform);
                commandTarget.transform.position = c.ToVector3();
                var wp = commandTarget.AddComponent<WorkPlace>();

                AddSingleBlockWorkPlaces(wp);

                commandTarget.GetComponent<PersistenceItems>().Components = new Component[]{ wp };

                Command command = new Command(action, commandTarget);
                Engine.WorkAllocator.AddCommand(command);

                actions.Add(c, action);
                OnWorkFinished(c, action);
            }
        }

        /// <summary>
        /// Ranges below 1 become 1. Adds every offset from -range to +range on each axis, except
        /// the cell itself and the one above it.
        /// </summary>
        private static void AddRangedBlockWorkPlaces(WorkPlace wp, int range)
        {
            if(range < 1)
            {
                range = 1;
            }
            var iter = new CubicIterator(-Coordinate.One * range, Coordinate.One * range);
            foreach(var c in iter)
            {
                if(c != Coordinate.Zero && c != Coordinate.Up)
                {
                    wp.AddLocation(c);
                }
            }
        }

        /// <summary>
        /// The handler captures c, so the right child is removed when that action finishes. It also
        /// destroys the action's object, drops the entry and checks whether the selection is
        /// finished. Null actions get no handler.
        /// </summary>
        void OnWorkFinished(Coordinate c, BaseAction a)
        {
            if (a != null)
            {
                a.ActionFinishedEvent += (ac) =>
                {
                    
                    var coordinate = c;
                    RemoveChild(coordinate);
                    UnityEngine.Object.Destroy(actions[coordinate].gameObject);
                    actions.Remove(coordinate);
                    RemoveIfFinished(false);
                };
            }
        }

        /// <summary>
        /// Runs once the selection is complete, or is still placing but no longer the active one,
        /// or when forced. Till and Quarry wait for their zone, Zone always ends, and other actions
        /// end when none remain or all are finished. Items are not returned.
        /// </summary>
        public void RemoveIfFinished(bool force)
        {
            if (force || Mode == SelectionMode.Complete
                    || (Controls.Instance.ActiveSelection != this && Mode == SelectionMode.Place))
            {
                if (iconBehaviour.actionType == ActionType.Till)
                {
                    if (farmingZone == null || farmingZone.IsTilled)
                    {
                        Destroy(false);
                    }
                }
                else if (iconBehaviour.actionType == ActionType.Quarry)
                {
                    if (quarryZoneManager == null || quarryZoneManager.TopLayerCompleted)
                    {
                        Destroy(false);
                    }
                }else if(iconBehaviour.actionType == ActionType.Zone)
                {
                    Destroy(false);
                }
                else if (actions.Count == 0 || actions.All(c => c.Value == null || c.Value.Finished))
                {
                    Destroy(false);
                }
            }
        }

        /// <summary>
        /// Adds every offset in the surrounding 3x3x3 block, except the cell itself and the one
        /// above it.
        /// </summary>
        private static void AddSingleBlockWorkPlaces(WorkPlace wp)
        {
            var iter = new CubicIterator(-Coordinate.One, Coordinate.One);
            foreach (var c in iter)
            {
                if (c != Coordinate.Zero && c != Coordinate.Up)
                {
                    wp.AddLocation(c);
                }
            }
        }

        /// <summary>
        /// Only for Erase: erases each confirmed cell from every selection that is not an erase
        /// selection, then removes this selection and returns its items.
        /// </summary>
        void CancelWork(Coordinate[] toCancel)
        {
            if (iconBehaviour.actionType == ActionType.Erase)
            {
                foreach (var s in selections)
                {
                    if (s.IconBehaviour.actionType != ActionType.Erase)
                    {
                        Array.ForEach(toCancel, c => s.EraseChild(c));
                    }
                }

                CleanupSelection(true);
            }
        }

        /// <summary>
        /// Removes the selection with items returned while it is still placing, for Erase or
        /// Destroy, or when forced. Till, Quarry and Zone selections that are already Complete are
        /// kept so RemoveIfFinished decides when they go.
        /// </summary>
        public void CleanupSelection(bool force = false)
        {
            if (Mode == SelectionMode.Place || IconBehaviour.actionType == ActionType.Erase || IconBehaviour.actionType == ActionType.Destroy || force)
            {
                if ((IconBehaviour.actionType != ActionType.Till && IconBehaviour.actionType != ActionType.Quarry && IconBehaviour.actionType != ActionType.Zone) || selectionMode != SelectionMode.Complete)
                {
                    Destroy(true);
                }
            }
        }

        private void InstantMake(Coordinate[] toMake)
        {
            var icon = IconBehaviour;
            var biomePlanter = FindObjectOfType<BiomePlanter>();
            foreach (var c in toMake)
            {
                if (icon.actionType == ActionType.Mine)
                {
                    // The cell becomes block 0 and the terrain is told which cell changed.
                    Engine.TerrainEntity[c] = new Block(0);
                    Engine.TerrainEntity.FinishedModifying(c, c, UpdateInfo.Delta);
                }
                else
                    if (icon.actionType == ActionType.Destroy)
                {
                    Collider[] colliders = null;
                    Vector3 cVec = c.ToVector3();
                    // Collects colliders in a box around the cell. Only objects on the Object
                    // layer whose position maps exactly to the cell are refunded and removed, so
                    // neighbours caught by the box are ignored.
                    colliders = Physics.OverlapBox(cVec, Vector3.one);

                    for (int i = 0; i < colliders.Length; ++i)
                    {
                        GameObject collided = colliders[i].gameObject;
                        if (collided.transform.position.ToCoordinate() == c
                        && collided.layer == LayerMask.NameToLayer("Object"))
                        {
                            var objDtl = collided.GetComponent<ObjectDetails>();
                            if (objDtl != null)
                            {
                                string name;
                                // A non-placeable object is refunded as the first placeable prefab
                                // of its group.
                                if (!objDtl.IsPlaceable)
                                {
                                    var prefabs = Engine.ObjectManager.GetGroupPrefabs(objDtl.ObjectGroup);
                                    name = prefabs.First(g => g.GetComponent<ObjectDetails>().IsPlaceable).GetComponent<ObjectDetails>().ObjectName;
                                }
                                else
                                {
                                    name = objDtl.ObjectName;
                                }

                                Engine.GlobalInventory.AddToInventory(new Item(Engine.BlockManager.CreateBlock(name), 1));
                                
                                ForgeHelper.NetworkDestroy(collided);
                            }
                        }
                    }
                    // Terrain blocks count only if the player changed them; they are refunded and
                    // cleared.
                    if(Engine.TerrainEntity.BlockTracker.IsPlayerChanged(c))
                    {
                        Engine.GlobalInventory.AddToInventory(new Item(Engine.TerrainEntity[c], 1));
                        Engine.TerrainEntity[c] = new Block(0);
                        Engine.TerrainEntity.FinishedModifying(c, c, UpdateInfo.Delta);
                    }
                }
                else if (icon.actionType == ActionType.Plant)
                {
                    GameObject plantPrefab = Engine.BiomeManager.Biomes.SelectMany(b => b.Plants).First(p =>
                    {
                        Plant plant = p.GetComponent<Plant>();
                        if (plant.SeedYield != null)
                        {
                            return plant.SeedYield.blockName == Engine.BlockManager[icon.block.ID].Name;
                        }
                        return false;
                    });
                    var position = c.ToVector3();
                    // Instantiated for all peers with a buffered call. Tracking and positioning
                    // happen in the callback once the object exists.
                    Networking.Instantiate(plantPrefab, NetworkReceivers.AllBuffered, (s) => 
                    {
                        GameObject go = s.gameObject;
                        Engine.ObjectTracker.TrackObject(go);
                        go.transform.position = position;

                    });
                }
                else if (icon.actionType == ActionType.Till)
                {
                   
                    Engine.TerrainEntity[c] = Engine.BlockManager.CreateBlock("Tilled Dirt");
                    Engine.TerrainEntity.FinishedModifying(c, c, UpdateInfo.Delta);
                }
            }
        }

        public SelectionStyle SelectionStyle { get => selectionStyle; }

        /// <summary>
        /// Finds the queued command whose action is the one at this cell and returns its target, or
        /// null when there is no action or command.
        /// </summary>
        public GameObject GetCommandChildAt(Coordinate childLoc)
        {
            if(actions.TryGetValue(childLoc, out var ba))
            {
                var cmd = Engine.WorkAllocator.Commands.FirstOrDefault(c => c.Action == ba);
                if(cmd != null)
                {
                    return cmd.TargetObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Unity's overloaded null check treats destroyed components as null, so this drops
        /// selections destroyed without DestroySelection. The shared list is replaced rather than
        /// edited in place.
        /// </summary>
        public static void RemoveDestroyed()
        {
            selections = selections.Where(s => s != null).ToList();
        }
    }
}
