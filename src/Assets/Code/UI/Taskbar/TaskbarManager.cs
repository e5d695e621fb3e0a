/*
 * Runs the bottom taskbar as a stack of icon panels, with the home panel from the scene at the
 * bottom. Clicking a category or "Seed" icon pushes a new panel that lists inventory blocks of
 * that category, and clicking a block pushes an edit panel with wall, slab and rotate buttons.
 * Each panel's icons and its inventory-change updater are kept in dictionaries keyed by panel.
 * GoBack pops the top panel, unsubscribes and destroys what it owns, then shows and refreshes the
 * panel below. Update maps Escape and mouse clicks onto GoBack and GoHome, and the shared edit and
 * cancel buttons are moved between panels rather than recreated.
 */
using Assets.Code.UI.Selection;
using Assets.Code.BlockData;
using Assets.Code.BuildingEditor;
using Assets.Code.Library;
using Assets.Code.UI.Details;
using Assets.Code.Utility;
using System;
using System.Linq;
using System.Collections.Generic;
using Assets.Code.Commands.Actions;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Assets.Code.UI.Taskbar
{
    public class TaskbarManager : MonoBehaviour
    {
        /// <summary>
        /// Singleton reference, set in Awake; Instance returns null until some TaskbarManager has
        /// woken.
        /// </summary>
        private static TaskbarManager instance = null;

        [Header("Prefabs")]
        [SerializeField]
        private GameObject iconPanelPrefab;
        [SerializeField]
        private GameObject iconPanelScrollablePrefab;
        [SerializeField]
        private GameObject taskBarIconPrefab;
        [SerializeField]
        private GameObject taskBarIconPrefabScrollable;
        [SerializeField]
        private GameObject taskBarIconQuantityPrefab;
        [SerializeField]
        private GameObject taskBarIconQuantityScrollablePrefab;
        [SerializeField]
        private GameObject emptySpacePrefab;
        [SerializeField]
        private GameObject newDesignConfirmDialog;

        [Header("Config")]
        [SerializeField]
        private GameObject mainIconPanel;
        [SerializeField]
        private GameObject[] mainTaskIcons;
        [SerializeField]
        private GameObject mineFirstUseDialog;

        [Header("EditPanel")]
        [SerializeField]
        private GameObject edit_Wall;
        [SerializeField]
        private GameObject edit_Slab;
        [SerializeField]
        private GameObject edit_RotateLeft;
        [SerializeField]
        private GameObject edit_RotateRight;
        [SerializeField]
        private GameObject cancelButton;
        /// <summary>
        /// Cached in Start and used by PopulateIconPanelEditing, which replaces their listeners
        /// each time an edit panel opens, so Start must run before any edit panel is created.
        /// </summary>
        private Button wallButton;
        private Button slabButton;
        private Button optionsButton;

        [SerializeField]
        private GameObject chatPanel;

        // Setup for MainIconPanel is held in the scene itself, and is tracked by this stack.
        private Stack<GameObject> iconPanels = new Stack<GameObject>();

        /// <summary>
        /// Dictionary containing the icons for particular panels (including background panels)
        /// </summary>
        private Dictionary<GameObject, List<GameObject>> icons = new Dictionary<GameObject, List<GameObject>>();
        /// <summary>
        /// Dictionary containing the updater action associated with a particular panel
        /// </summary>
        private Dictionary<GameObject, Action<string>> updaters = new Dictionary<GameObject, Action<string>>();
        private Dictionary<string, GameObject> catIcons = new Dictionary<string, GameObject>();
        /// <summary>
        /// Maps block IDs to their icons in the open inventory panel's scroll content; it is
        /// cleared whenever a new inventory panel is built, so it only tracks the most recent one.
        /// </summary>
        private Dictionary<ushort, GameObject> invIcons = new Dictionary<ushort, GameObject>();

        /// <summary>
        /// Set false whenever a panel is pushed; it becomes true only when GoBack runs with just
        /// the home panel left, so it stays false right after GoHome until one more GoBack.
        /// </summary>
        private bool atHome = true;

        public static TaskbarManager Instance
        {
            get { return instance; }
        }

        private void Awake()
        {
            instance = this;
        }

        /// <summary>
        /// Wires the new-design dialog's Yes button, pushes the scene's home panel as the stack's
        /// base, and attaches a click handler to each main icon according to its GameObject name.
        /// </summary>
        private void Start()
        {
            Button yesButton = newDesignConfirmDialog.FindChild("YesButton", true).GetComponentInChildren<Button>();
            yesButton.onClick.AddListener(() =>
            {
                PrefabDialog.Clear();
                newDesignConfirmDialog.SetActive(false);
            });
            // Bottom level taskbar GUI
            mainIconPanel.SetActive(true);
            iconPanels.Push(mainIconPanel);
            foreach (GameObject icon in mainTaskIcons)
            {
                Button b = icon.GetComponent<Button>();

                switch (icon.name)
                {
                    case "Idle":
                        // Do nothing
                        break;
                    case "Options":
                        optionsButton = b;
                        break;
                    // These three names fall through to one ConfigureButton call, so they behave
                    // alike as selection toggles.
                    case "Ladder":
                    case "Destroy":
                    case "FarmingZone":
                        GameObject _icon = icon;
                        ConfigureButton(b, _icon, ActionType.Till);
                        break;
                    case "AnimalZone":
                        GameObject _icon2 = icon;
                        ConfigureButton(b, _icon2, ActionType.Zone);
                        break;
                    case "QuarryZone":
                        GameObject _icon3 = icon;
                        ConfigureButton(b, _icon3, ActionType.Quarry);
                        break;
                    case "Mine":
                        GameObject _icon4 = icon;

                        // Same toggle as ToggleAction, except that the first selection also shows
                        // a one-time dialog, remembered through the "MineFirstTime" PlayerPrefs
                        // key.
                        b.onClick.AddListener(() =>
                        {
                            DeselectButtons(_icon4);

                            if(Controls.Instance.ActiveSelection != null && Controls.Instance.ActiveSelection.IconBehaviour.actionType == ActionType.Mine)
                            {
                                Controls.Instance.InputMode = InputMode.Normal;
                            }
                            else
                            {
                                // show mine first time dialog

                                if (!PlayerPrefs.HasKey("MineFirstTime"))
                                {
                                    mineFirstUseDialog.SetActive(true);
                                    PlayerPrefs.SetInt("MineFirstTime", 1);
                                }

                                Controls.Instance.ChangeSelection(_icon4);
                            }
                        });
                        break;
                    case "Seed":
                        // PanelType.Inventory takes the same path as Category in CreateIconPanel,
                        // so "Seed" opens an inventory listing filtered by its own name.
                        b.onClick.AddListener(() =>
                        {
                            Button b2 = b;
                            CreateIconPanel(b2, PanelType.Inventory);
                        });
                        break;
                    case "Cancel":
                        GameObject _icon5 = icon;
                        ConfigureButton(b, _icon5, ActionType.Erase);

                        break;
                    default:
                        b.onClick.AddListener(() =>
                        {
                            CreateIconPanel(b, PanelType.Category);
                        });
                        break;
                }
            }

            wallButton = edit_Wall.GetComponent<Button>();
            slabButton = edit_Slab.GetComponent<Button>();
        }

        public void NewDesign()
        {
            newDesignConfirmDialog.SetActive(true);
        }

        /// <summary>
        /// The icon and action are captured per button, so each listener toggles its own action.
        /// </summary>
        private void ConfigureButton(Button b, GameObject _icon, ActionType action)
        {
            b.onClick.AddListener(() =>
            {
                ToggleAction(_icon, action);
            });
        }

        /// <summary>
        /// Clicking the icon of the action that is already active sets input back to Normal, which
        /// acts as a toggle off. Any other click makes this icon the selection. Other main icons
        /// are deselected first so that only one stays highlighted.
        /// </summary>
        private void ToggleAction(GameObject _icon, ActionType action)
        {
            DeselectButtons(_icon);

            if (Controls.Instance.ActiveSelection != null && Controls.Instance.ActiveSelection.IconBehaviour.actionType == action)
            {
                Controls.Instance.InputMode = InputMode.Normal;
            }
            else
            {
                Controls.Instance.ChangeSelection(_icon);
            }
        }

        void OnDisable()
        {
            DeselectButtons();
        }


        /// <summary>
        /// Calls Deselect on the ButtonManager of every non-null main icon except ignore; icons
        /// without a ButtonManager are skipped.
        /// </summary>
        private void DeselectButtons(GameObject ignore = null)
        {
            // Only have one selection at a time - handy for selecting from outside the taskbar
            // (e.g. selecting Cancel from double-clicking Cancel command on ground)
            mainTaskIcons.ForEach(b =>
            {
                if (b != null)
                {
                    if (ignore == null || b != ignore)
                    {
                        ButtonManager bm = b.GetComponent<ButtonManager>();

                        if (bm != null)
                        {
                            bm.Deselect();
                        }
                    }
                }
            });
        }

        public void Deselect()
        {
            DeselectButtons();
        }
        
        /// <summary>
        /// Hides the current top panel, then creates a panel stretched to fill the home panel's
        /// parent (anchors 0 to 1, zero size delta) and pushes it, so GoBack can later pop it and
        /// reveal the hidden one.
        /// </summary>
        private void CreateIconPanel(Button button, PanelType pt)
        {
            atHome = false;

            iconPanels.Peek().SetActive(false);

            GameObject g = Instantiate(iconPanelPrefab);
            g.transform.SetParent(mainIconPanel.transform.parent, false);
            RectTransform rt = g.GetComponent<RectTransform>();
            rt.anchoredPosition = Vector3.zero;
            rt.anchorMin = Vector3.zero;
            rt.anchorMax = Vector3.one;
            rt.sizeDelta = Vector3.zero;
            
            // Position is set in the scene, and should be the same across all instantiations.

            iconPanels.Push(g);

            switch(pt)
            {
                case PanelType.Inventory:
                case PanelType.Category:
                    PopulateIconPanelInventory(g, button);
                    break;
                case PanelType.Item:
                    PopulateIconPanelEditing(g, button);
                    break;
            }
        }

        /// <summary>
        /// Builds the row: spacer, Home, spacer, the selected item, spacer, the four shared edit
        /// buttons, spacer, Back, spacer. The item is selected at once, so opening the panel starts
        /// placement immediately.
        /// </summary>
        private void PopulateIconPanelEditing(GameObject panel, Button button)
        {
            AddEmptySpace(panel);
            AddHomeButton(panel);
            AddEmptySpace(panel);
            string name, friendlyName;
            bool inventory = false;
            // Built-in action icons use their name for both resource and label; any other name is
            // treated as a block name and looked up, which relies on CreatInvIcon naming icons by
            // definition.Name.
            if (button.gameObject.name.In("Mine", "FarmingZone", "Cancel", "Destroy", "QuarryZone", "AnimalZone"))
            {
                name = button.gameObject.name;
                friendlyName = name;
            }
            else
            {
                inventory = true;
                BlockDefinition definition = Engine.BlockManager.GetDefinition(button.gameObject.name);
                name = definition.Name;
                friendlyName = definition.FriendlyName;
            }
            GameObject icon = CreateIcon(panel, name, friendlyName, PanelType.Item);
            if(inventory)
            {
                icon.FindChild("Quantity", true).GetComponent<Text>().enabled = true;
                IconBehaviour behaviour = icon.GetOrAddComponent<IconBehaviour>();
                behaviour.CreateFromBlockDefinition(Engine.BlockManager.GetDefinition(button.gameObject.name));
                behaviour.SetupIcon();
            }
            else
            {
                icon.FindChild("Quantity", true).GetComponent<Text>().enabled = false;
                // Non-inventory icons copy the clicked button's IconBehaviour, so the selection
                // carries the same action as the original.
                icon.GetOrAddComponent<IconBehaviour>().Clone(button.gameObject.GetComponent<IconBehaviour>());
            }

            Button icb = icon.GetComponent<Button>();
            icb.onClick.RemoveAllListeners();
            icb.onClick.AddListener(() =>
            {
                Controls.Instance.ChangeSelection(icon);
            });
            AddEmptySpace(panel);
            // The edit buttons are shared scene objects; reparenting appends them to this panel in
            // this order, and GoBack detaches them again before the panel is destroyed.
            edit_Slab.transform.ResetParent(panel.transform, false);
            edit_Wall.transform.ResetParent(panel.transform, false);
            edit_RotateLeft.transform.ResetParent(panel.transform, false);
            edit_RotateRight.transform.ResetParent(panel.transform, false);

            // Listeners are replaced rather than added, because these buttons outlive every panel
            // and would otherwise keep firing for earlier items.
            wallButton.onClick.RemoveAllListeners();
            wallButton.onClick.AddListener(() =>
            {
                Controls.Instance.ChangeSelection(icon);
                Controls.Instance.SelectionStyle = SelectionStyle.Wall;
            });
            
            slabButton.onClick.RemoveAllListeners();
            slabButton.onClick.AddListener(() =>
            {
                Controls.Instance.ChangeSelection(icon);
                Controls.Instance.SelectionStyle = SelectionStyle.Slab;
            });
            AddEmptySpace(panel);
            AddBackButton(panel);
            AddEmptySpace(panel);

            // Inventory blocks take their definition's ItemType; otherwise "Cancel" maps to Erase,
            // "Ladder" to Construct, and anything else to NA, which ConfigureEditPanel shows with
            // all edit buttons hidden.
            ItemType itemType =
                (ItemType)(inventory ? Engine.BlockManager.GetDefinition(button.gameObject.name).ItemType :
                name == "Cancel" ? ItemType.Erase :
                    name == "Ladder" ? ItemType.Construct : ItemType.NA);

            ConfigureEditPanel(itemType);


            Controls.Instance.ChangeSelection(icon);
        }

        /// <summary>
        /// Spacers are tracked like icons, so GoBack destroys them along with the panel.
        /// </summary>
        private GameObject AddEmptySpace(GameObject panel)
        {
            GameObject icon = Instantiate(emptySpacePrefab);
            icon.transform.ResetParent(panel.transform, false);
            TrackIcon(panel, icon);
            return icon;
        }

        /// <summary>
        /// Returns the icon so that the inventory updater can move it back to the end of the panel
        /// after adding items.
        /// </summary>
        private GameObject AddBackButton(GameObject panel)
        {
            GameObject icon = CreateIcon(panel, "Back", "Back", PanelType.Category);
            Button b = icon.GetComponent<Button>();
            b.onClick.RemoveAllListeners();
            b.onClick.AddListener(() =>
            {
                GoBack();
            });
            return icon;
        }

        private void AddHomeButton(GameObject panel)
        {
            GameObject icon = CreateIcon(panel, "Home", "Home", PanelType.Category);
            Button b = icon.GetComponent<Button>();
            b.onClick.RemoveAllListeners();
            b.onClick.AddListener(() =>
            {
                GoHome();
            });
        }

        /// <summary>
        /// Each GoBack pops one panel while more than one remains, so the loop ends with only the
        /// home panel on the stack.
        /// </summary>
        public void GoHome()
        {
            while (iconPanels.Count > 1)
            {
                GoBack();
            }
        }

        /// <summary>
        /// Clears all inventoey icons from a particular panel
        /// </summary>
        /// <param name="p">The panel from which to clear icons</param>
        private void ClearPanelIcons(GameObject p)
        {
            if (icons.ContainsKey(p))
            {
                foreach (GameObject icon in icons[p])
                {
                    Destroy(icon);
                }

                icons.Remove(p);
            }
        }

        /// <summary>
        /// Sets up the IconPanels to display the current inventory contents
        /// </summary>
        private void PopulateIconPanelInventory(GameObject panel, Button button)
        {
            // The panel is freshly made in CreateIconPanel, so this usually finds nothing to
            // clear.
            ClearPanelIcons(panel);

            invIcons.Clear();

            AddEmptySpace(panel);
            AddHomeButton(panel);
            AddEmptySpace(panel);

            // Header icon copying the clicked button's name, label and sprite; its listeners are
            // removed so it only labels the panel.
            GameObject gs = CreateIcon(panel, button.gameObject.name,
                button.gameObject.FindChild("Text", true).GetComponent<Text>().text, PanelType.Category);

            gs.FindChild("Image", true).GetComponent<Image>().sprite = button.gameObject.FindChild("Image", true).GetComponent<Image>().sprite;
            Button b = gs.GetComponent<Button>();

            // Do not change colour if hover selected
            b.SetNormalColor(FlatColours.California);
            b.onClick.RemoveAllListeners();
            // Edit buttons are hidden here because they may still be active from an earlier edit
            // panel.
            edit_Slab.SetActive(false);
            edit_Wall.SetActive(false);
            edit_RotateLeft.SetActive(false);
            edit_RotateRight.SetActive(false);

            AddEmptySpace(panel);

            // Instantiate the inventory menu
            GameObject g2 = Instantiate(iconPanelScrollablePrefab);
            g2.transform.SetParent(panel.transform, false);
            GameObject ps = g2.FindChild("Content", true).gameObject;

            GameObject empty = null;
            GameObject back = null;
            GameObject empty2 = null;

            // Keeps the scroll content in step with the global inventory. It returns early while
            // the panel is hidden, destroys icons whose quantity has reached zero, and adds icons
            // for blocks of this category that have none yet. For example, if an item's count
            // drops from 3 to 0, its icon is removed on the next notification. New icons are
            // appended, so the sort by FriendlyName only orders icons added in the same pass.
            Action<string> updater = (string pn) =>
            {
                GameObject p = ps;
                GameObject b2 = panel;
                if (!b2.activeSelf) return;

                Button button2 = button;

                // Clear out 0 icons
                List<ushort> toRemove = new List<ushort>();
                foreach (KeyValuePair<ushort, GameObject> pair in invIcons)
                {
                    // Entries are collected first and removed after the loop, because removing
                    // from a dictionary while enumerating it throws.
                    if (Engine.GlobalInventory.PeekItem(new Block(pair.Key)).Quantity == 0)
                    {
                        toRemove.Add(pair.Key);
                        Destroy(pair.Value);
                    }
                }

                toRemove.ForEach(r => invIcons.Remove(r));

                foreach (KeyValuePair<Block, int> pair in Engine.GlobalInventory.Inventory.OrderBy(i => Engine.BlockManager[i.Key.ID].FriendlyName))
                {
                    // Filters by the category string, which is the clicked button's GameObject
                    // name.
                    if (Engine.BlockManager[pair.Key.ID].Category != button2.gameObject.name) continue;

                    if (!invIcons.ContainsKey(pair.Key.ID))
                    {
                        CreatInvIcon(pair.Key.ID, p, true);
                    }
                }


                // Make sure the buttons are last
                empty.transform.ResetParent(b2.transform, false);
                back.transform.ResetParent(b2.transform, false);
                empty2.transform.ResetParent(b2.transform, false);
            };

            empty = AddEmptySpace(panel);
            back = AddBackButton(panel);
            empty2 = AddEmptySpace(panel);

            // Subscribed, run once to fill the list, and stored so GoBack can unsubscribe it when
            // this panel is popped.
            Engine.GlobalInventory.PropertyNotification.OnPropertyChanged += updater;
            updater(null);
            updaters.Add(panel, updater);
        }

        /// <summary>
        /// Inventory icons are tracked under the scroll Content object, not the outer panel, and
        /// their click pushes an edit panel for that block.
        /// </summary>
        private void CreatInvIcon(ushort id, GameObject panel, bool scrollable)
        {
            BlockDefinition definition = Engine.BlockManager[id];
            GameObject icon = CreateIcon(panel, definition.Name,
                definition.FriendlyName, PanelType.Item, scrollable);

            icon.FindChild("Quantity", true).GetComponent<Text>().enabled = true;
            IconBehaviour behaviour = icon.GetOrAddComponent<IconBehaviour>();
            behaviour.CreateFromBlockDefinition(definition);
            behaviour.SetupIcon();



            Button b = icon.GetComponent<Button>();
            b.onClick.RemoveAllListeners();
            b.onClick.AddListener(() =>
            {
                CreateIconPanel(b, PanelType.Item);
            });
            invIcons.Add(id, icon);
        }

        /// <summary>
        /// Item icons use the quantity prefabs and other types the plain ones, and scrollable picks
        /// the scrollable variant; CreatInvIcon, for example, gets
        /// taskBarIconQuantityScrollablePrefab. The GameObject is named after the resource, which
        /// later lookups by name depend on.
        /// </summary>
        private GameObject CreateIcon(GameObject panel, string iconResourceName, string name, PanelType pt, bool scrollable = false)
        {
            // Instantiate an appropriate prefab
            GameObject prefab = pt == PanelType.Item ? (scrollable ? taskBarIconQuantityScrollablePrefab : taskBarIconQuantityPrefab) :
                (scrollable ? taskBarIconPrefabScrollable : taskBarIconPrefab);
            GameObject icon = Instantiate(prefab);
            icon.name = iconResourceName;
            // Move it to under parent
            icon.transform.ResetParent(panel.transform, false);
            // Get all the required components
            Image image = icon.transform.FindChildRecursive("Image", true).GetComponent<Image>();
            Text text = icon.transform.FindChildRecursive("Text", true).GetComponent<Text>();
            // Configure them
            image.sprite = Resources.Load<Sprite>(iconResourceName);
            text.text = name;
            image.color = Color.white;
            text.color = FlatColours.WhiteSmoke;
            Button b = icon.GetComponent<Button>();
            b.interactable = true;
            b.SetNormalColor(FlatColours.TaskBarBackground);
            TrackIcon(panel, icon);
            return icon;
        }

        /// <summary>
        /// Adds an icon to a panel (handling the creation of the entries in the dictionary if required)
        /// </summary>
        /// <param name="panel">The panel where the icon is being added</param>
        /// <param name="icon">The icon being added</param>
        private void TrackIcon(GameObject panel, GameObject icon)
        {
            if (!icons.ContainsKey(panel))
            {
                icons.Add(panel, new List<GameObject>());
            }
            icons[panel].Add(icon);
        }

        /// <summary>
        /// Sets up the edit panel in the taskbar for creation of construction tasks
        /// </summary>
        /// <param name="itemType">The type of the selected item, which decides the edit buttons shown</param>
        private void ConfigureEditPanel(ItemType itemType)
        {
            // Constructable shows the two rotate buttons, Block shows wall and slab, and Seed
            // shows only slab; every other type, including the None used by GoBack, hides all
            // four.
            switch (itemType)
            {
                case ItemType.Constructable:
                    edit_Wall.SetActive(false);
                    edit_Slab.SetActive(false);
                    edit_RotateLeft.SetActive(true);
                    edit_RotateRight.SetActive(true);

                    edit_RotateLeft.GetComponent<LayoutElement>().enabled = true;
                    edit_RotateRight.GetComponent<LayoutElement>().enabled = true;
                    break;
                case ItemType.Block:
                    edit_Wall.SetActive(true);
                    edit_Slab.SetActive(true);
                    edit_RotateLeft.SetActive(false);
                    edit_RotateRight.SetActive(false);
                    break;
                case ItemType.Seed:
                    edit_Wall.SetActive(false);
                    edit_Slab.SetActive(true);
                    edit_RotateLeft.SetActive(false);
                    edit_RotateRight.SetActive(false);
                    break;
                default:
                    edit_Wall.SetActive(false);
                    edit_Slab.SetActive(false);
                    edit_RotateLeft.SetActive(false);
                    edit_RotateRight.SetActive(false);
                    break;
            }
            // Runs for all four buttons whether shown or hidden, re-enabling every Behaviour
            // beneath them, including ones on inactive children.
            EnableComponents(edit_RotateLeft);
            EnableComponents(edit_RotateRight);
            EnableComponents(edit_Slab);
            EnableComponents(edit_Wall);
        }

        private void EnableComponents(GameObject go)
        {
            UnityEngine.Behaviour[] components = go.GetComponentsInChildren<UnityEngine.Behaviour>(true);
            foreach (UnityEngine.Behaviour component in components)
            {
                component.enabled = true;
            }
        }

        /// <summary>
        /// When AtHome is true and DestroyMenu returns false, Escape goes back if a main icon is
        /// clicked, otherwise closes chat, otherwise opens options. Other Escape presses and
        /// right-clicks go back one panel. A left click outside the UI in Normal input mode returns
        /// to the home panel.
        /// </summary>
        private void Update()
        {
            bool esc = Input.GetKeyDown(KeyCode.Escape);
            if (esc && AtHome && !Selection2D.Instance.DestroyMenu())
            {
                if (AnySelected())
                {
                    GoBack();
                }
                else if (chatPanel.activeSelf)
                {
                    chatPanel.SetActive(false);
                }
                else
                {
                    optionsButton.onClick.Invoke();
                }
            }
            else if (esc || Input.GetMouseButtonDown(1))
            {
                GoBack();
            }
            else if (!EventSystem.current.IsPointerOverGameObject() && Input.GetMouseButtonDown(0) && Controls.Instance.InputMode == InputMode.Normal)
            {
                GoHome();
            }

        }

        /// <summary>
        /// Reports whether any main icon's ButtonManager is in its clicked state.
        /// </summary>
        private bool AnySelected()
        {
            return mainTaskIcons.Any(b =>
            {
                ButtonManager bm = b.GetComponent<ButtonManager>();
                return bm != null && bm.Clicked;
            });
        }

        /// <summary>
        /// Navigate up the chain of IconPanels (reducing the stack) removing the last added stack 
        /// only if there are panels available
        /// </summary>
        private void GoBack()
        {
            // Runs even at home, so Escape or right-click always clears highlights and resets the
            // input mode.
            DeselectButtons();
            if (iconPanels.Count > 1)
            {
                GameObject panel = iconPanels.Pop();
                if (updaters.ContainsKey(panel))
                {
                    Engine.GlobalInventory.PropertyNotification.OnPropertyChanged -= updaters[panel];
                    updaters.Remove(panel);
                }
                // The cancel button is detached from its parent and attached to the home panel
                // again only once the stack is back to one panel.
                cancelButton.transform.SetParent(null);
                icons[panel].ForEach(Destroy);
                icons.Remove(panel);
                Destroy(panel);

                ConfigureEditPanel(ItemType.None);
                // The revealed panel is activated before its updater runs, because the updater
                // does nothing while its panel is inactive.
                iconPanels.Peek().SetActive(true);
                if (updaters.ContainsKey(iconPanels.Peek()))
                {
                    updaters[iconPanels.Peek()](null);
                }
                // Destroy takes effect at the end of the frame, so the popped panel still parents
                // the shared edit buttons here; detaching them keeps them from being destroyed
                // with it.
                if (edit_RotateLeft.transform.parent == panel.transform)
                {
                    edit_RotateLeft.transform.SetParent(null);
                }
                if (edit_RotateRight.transform.parent == panel.transform)
                {
                    edit_RotateRight.transform.SetParent(null);
                }
                if (edit_Slab.transform.parent == panel.transform)
                {
                    edit_Slab.transform.SetParent(null);
                }
                if (edit_Wall.transform.parent == panel.transform)
                {
                    edit_Wall.transform.SetParent(null);
                }
            }
            else
            {
                atHome = true;
            }

            // Return the cancel button to the home panel
            if (iconPanels.Count == 1)
            {
                cancelButton.transform.ResetParent(iconPanels.Peek().transform, false);
                // Moves it to a fixed slot among the home panel's children.
                cancelButton.transform.SetSiblingIndex(7);
            }

            // Any back navigation also leaves any placement mode.
            Controls.Instance.InputMode = InputMode.Normal;
        }

        public bool AtHome
        {
            get { return atHome; }
        }
    }
}
