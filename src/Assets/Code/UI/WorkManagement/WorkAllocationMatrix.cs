/*
 * Runs a pausing screen where the player ticks which kinds of work each kin does, showing one row
 * per kin with its toolbelt and a tick box per work type. Ticking a job that needs a tool moves
 * one of that tool from the global inventory onto the kin's toolbelt. Unticking sends it back
 * unless another ticked job of that kin uses the same tool. OnEnable builds the tool icons and kin
 * rows and subscribes to global inventory changes, which rebuild the icons and refresh every row;
 * OnDisable undoes each of these steps. The OK button runs Finished, which asks the player to
 * confirm before closing if a work type or a kin is left without work. In campaign mode the first
 * opening hands out tools and default jobs, and the first close shows a hint dialog.
 */
using Assets.Code.Attributes;
using Assets.Code.Commands;
using Assets.Code.Commands.Skills;
using Assets.Code.Commands.Tools;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Assets.Code.UI.WorkManagement
{
    /// <summary>
    /// MonoBehaviour behind the work allocation panel; hiding its GameObject ends a session and
    /// runs OnDisable.
    /// </summary>
    public class WorkAllocationMatrix : MonoBehaviour
    {
        [Header("Prefabs")]
        [SerializeField]
        private GameObject toolIconPrefab;
        [SerializeField]
        private GameObject kinAllocationPrefab;
        
        [Header("Controls")]
        [SerializeField]
        private GameObject okButton;
        [SerializeField]
        private Transform availableToolsParent;
        [SerializeField]
        private Transform kinParent;

        [Header("Help Controls")]
        [SerializeField]
        private GameObject arrow;
        [SerializeField]
        private GameObject hintDialog;
        [SerializeField]
        private ButtonColourPulse menuItemPulser;
        [SerializeField]
        private GameObject kinHasNoWorkMessage;
        [SerializeField]
        private GameObject workTypeNotAssignedMessage;

        /// <summary>
        /// Once a kin's tool burden reaches this count, tool jobs whose tool the kin does not
        /// already carry are greyed out.
        /// </summary>
        private const int TOOLBELT_MAX_SLOTS = 3;
        /// <summary>
        /// Cleared on the first campaign-mode OnEnable, so the automatic allocation runs once for
        /// each instance of this component.
        /// </summary>
        private bool firstRun = true;
        /// <summary>
        /// Cleared on the first campaign-mode Close, so the hint dialog appears once for each
        /// instance.
        /// </summary>
        private bool firstClose = true;

        /// <summary>
        /// The tool items are static and shared by every instance; Awake creates each one only if
        /// it is still null, each with quantity 1. They serve as HasItem probes and also as the
        /// single unit moved between inventories.
        /// </summary>
        private static Item hoe;
        private static Item axe;
        private static Item shears;
        private static Item bucket;
        private static Item pick;
        private static Item hammer;
        /// <summary>
        /// The tool each work type needs, with Item.Empty for work needing none. The axe is mapped
        /// to both hunting and logging, which the untick handler in ConfigureTickbox checks for
        /// before giving a tool back.
        /// </summary>
        private static Dictionary<KinInfo.WorkType, Item> workTools;

        /// <summary>
        /// Display names used in the unassigned-work prompt in Finished.
        /// </summary>
        private static readonly Dictionary<KinInfo.WorkType, String> friendlyNames = new Dictionary<KinInfo.WorkType, String>
        {
            { KinInfo.WorkType.Cooking, "Cooking" },
            { KinInfo.WorkType.FarmingCollecting, "Eggs" },
            { KinInfo.WorkType.FarmingCrops, "Crops" },
            { KinInfo.WorkType.FarmingHunting, "Hunting" },
            { KinInfo.WorkType.FarmingMilking, "Milking" },
            { KinInfo.WorkType.FarmingShearing, "Shearing" },
            { KinInfo.WorkType.FarmingShepherding, "Shepherding" },
            { KinInfo.WorkType.LabouringCrafting, "Crafting" },
            { KinInfo.WorkType.LabouringLogging, "Logging" },
            { KinInfo.WorkType.LabouringMining, "Mining" },
            { KinInfo.WorkType.Research, "Research" },
        };

        /// <summary>
        /// Maps each kin GameObject to its allocation row. ConfigureMatrix fills it,
        /// GlobalInventoryChanged walks it to refresh rows, and it is cleared on enable and disable
        /// because Dictionary.Add throws on a duplicate key.
        /// </summary>
        private Dictionary<GameObject, GameObject> matrixLookup = new Dictionary<GameObject, GameObject>();

        /// <summary>
        /// Builds the shared tool items the first time any instance wakes, then wires the OK
        /// button. Wiring happens here and not in OnEnable so that reopening the screen does not
        /// add a second Finished listener.
        /// </summary>
        private void Awake()
        {
            if (hoe == null)
            {
                hoe = new Item(Engine.BlockManager.CreateBlock("Hoe"), 1);
            }

            if (axe == null)
            {
                axe = new Item(Engine.BlockManager.CreateBlock("Axe"), 1);
            }

            if (shears == null)
            {
                shears = new Item(Engine.BlockManager.CreateBlock("Shears"), 1);
            }

            if (bucket == null)
            {
                bucket = new Item(Engine.BlockManager.CreateBlock("Bucket"), 1);
            }

            if (pick == null)
            {
                pick = new Item(Engine.BlockManager.CreateBlock("Pick"), 1);
            }

            if (hammer == null)
            {
                hammer = new Item(Engine.BlockManager.CreateBlock("Hammer"), 1);
            }

            if (workTools == null)
            {
                workTools = new Dictionary<KinInfo.WorkType, Item>
                {
                    { KinInfo.WorkType.FarmingCrops, hoe },
                    { KinInfo.WorkType.FarmingHunting, axe },
                    { KinInfo.WorkType.FarmingMilking, bucket },
                    { KinInfo.WorkType.FarmingShearing, shears },
                    { KinInfo.WorkType.FarmingShepherding, Item.Empty },
                    { KinInfo.WorkType.FarmingCollecting, Item.Empty },
                    { KinInfo.WorkType.LabouringCrafting, hammer },
                    { KinInfo.WorkType.LabouringLogging, axe },
                    { KinInfo.WorkType.LabouringMining, pick },
                    { KinInfo.WorkType.Cooking, Item.Empty },
                    { KinInfo.WorkType.Research, Item.Empty },
                };
            }

            okButton.GetComponent<Button>().onClick.AddListener(Finished);
        }

        /// <summary>
        /// Checks all work types first and then all kin. On the first problem found it shows one
        /// confirmation dialog and returns; Close runs directly only when both checks pass.
        /// </summary>
        private void Finished()
        {
            // Stops repeat clicks while a prompt is open; each prompt's Cancel handler turns the
            // button back on, and OnEnable resets it on the next opening.
            okButton.GetComponent<Button>().interactable = false;

            // There must be at least 1 of each work type and tool assigned to someone, otherwise player is confirmed first.

            foreach (KinInfo.WorkType wt in Enum.GetValues(typeof(KinInfo.WorkType)))
            {
                // A work type counts as unassigned when no kin has it workable. With no kin at
                // all, All returns true, so every work type reaches the tool check.
                if (KinInfo.AllKin.All(k => !k.GetComponent<KinInfo>().IsWorkable(wt)))
                {
                    var tool = workTools[wt];
                    // Tool-free work is always reported. Tool work is skipped when no spare of its
                    // tool sits in the global inventory, so the player is only prompted about jobs
                    // they could actually hand out.
                    if (tool != Item.Empty && !Engine.GlobalInventory.HasItem(tool))
                    {
                        continue; // It doesn't matter that no one can do this job because we haven't crafted a tool for it.
                    }

                    // Work type prompts are checked before kin prompts, so when both problems
                    // exist only the work type prompt appears.
                    workTypeNotAssignedMessage.SetActive(true);
                    var message = workTypeNotAssignedMessage.FindChild("Message", true).GetComponent<Text>();
                    message.text = string.Format("You haven't allocated <color=yellow>{0}</color> to someone!{1}", friendlyNames[wt], "\n\nContinue anyway?\n<size=11>(This type of work will never be done until you do!)</size>");
                    var btnOk = workTypeNotAssignedMessage.FindChild("OKButton", true).GetComponent<Button>();
                    var btnCancel = workTypeNotAssignedMessage.FindChild("CancelButton", true).GetComponent<Button>();
                    // The same dialog is reused on every click, so old listeners are cleared
                    // first; otherwise earlier closures would pile up and fire together.
                    btnOk.onClick.RemoveAllListeners();
                    btnOk.onClick.AddListener(() => {
                        workTypeNotAssignedMessage.SetActive(false);
                        this.Close();
                    });
                    btnCancel.onClick.RemoveAllListeners();
                    btnCancel.onClick.AddListener(() => {
                        workTypeNotAssignedMessage.SetActive(false);
                        this.okButton.GetComponent<Button>().interactable = true;
                    });
                    return; // Don't continue to confirm dialog while we are nagging the user about work.
                }
            }

            // Reached only when every work type passed the first check; this check asks about kin
            // that have nothing assigned.
            foreach (GameObject kin in KinInfo.AllKin)
            {
                var kinInfo = kin.GetComponent<KinInfo>();
                if (!kinInfo.HasAnyWorkAssigned())
                {
                    kinHasNoWorkMessage.SetActive(true);
                    var message = kinHasNoWorkMessage.FindChild("Message", true).GetComponent<Text>();
                    message.text = string.Format("<color=yellow>{0}</color> doesn't have any work assigned!{1}", kinInfo.FullName, "\n\nContinue anyway?\n<size=11>(This kin won't do anything until you assign something!)</size>");
                    var btnOk = kinHasNoWorkMessage.FindChild("OKButton", true).GetComponent<Button>();
                    var btnCancel = kinHasNoWorkMessage.FindChild("CancelButton", true).GetComponent<Button>();
                    btnOk.onClick.RemoveAllListeners();
                    btnOk.onClick.AddListener(() =>
                    {
                        kinHasNoWorkMessage.SetActive(false);
                        this.Close();
                    });
                    btnCancel.onClick.RemoveAllListeners();
                    btnCancel.onClick.AddListener(() =>
                    {
                        kinHasNoWorkMessage.SetActive(false);
                        this.okButton.GetComponent<Button>().interactable = true;
                    });
                    return; // Don't continue to confirm dialog while we are nagging the user about not assigning work to someone.
                }
            }

            Close(); // If 1 bad kin then nag, if multiple bad kin then nag the first one.
        }

        /// <summary>
        /// In campaign mode the first close keeps the panel open behind a hint dialog and starts
        /// the arrow and the menu item pulse. The hint's button then hides the panel and stops
        /// both. Every later close, and every close outside campaign mode, just hides the panel.
        /// </summary>
        private void Close()
        {
            if (firstClose && GameManager.GameMode == GameModes.Campaign)
            {
                firstClose = false;
                hintDialog.SetActive(true);
                var button = hintDialog.FindChild("Footer", true).FindChild("Button").GetComponent<Button>();
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => { gameObject.SetActive(false); menuItemPulser.enabled = false; arrow.SetActive(false); hintDialog.SetActive(false); });
                menuItemPulser.enabled = true;
                arrow.SetActive(true);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Undoes OnEnable: gives control back, unsubscribes so the hidden panel stops rebuilding
        /// on inventory changes, drops the kin rows and their lookup entries, and restores normal
        /// game speed. Controls.Instance is checked for null here but not in OnEnable.
        /// </summary>
        private void OnDisable()
        {
            if (Controls.Instance != null)
            {
                Controls.Instance.EnableControls();
            }
            Engine.GlobalInventory.PropertyNotification.OnPropertyChanged -= GlobalInventoryChanged;
            matrixLookup.Clear();
            kinParent.gameObject.DestroyChildren();
            Engine.GameManager.SetGameSpeedNormal();
        }

        /// <summary>
        /// Resets the panel, applies the one-time campaign allocation when due, and only then
        /// subscribes and builds the tool icons and kin rows, so the first build already reflects
        /// that allocation.
        /// </summary>
        private void OnEnable()
        {
            // Finished disables this button, so each opening starts with it usable again.
            okButton.GetComponent<Button>().interactable = true;
            Controls.Instance.DisableControls();
            var description = gameObject.FindChild("Description", true).GetComponentInChildren<Text>();
            description.text = "<color=yellow>Tick the types of work you would like each of your Kin to perform.</color>\nSome work requires tools, they’ll get allocated automatically when you tick a box.\nYou can craft more tools if you would like to assign more work to each Kin.";

            if (firstRun && GameManager.GameMode == GameModes.Campaign)
            {
                firstRun = false; // Begin the campaign with preset allocations to save the player the awkward "HOW DO I USE THIS" stage. Get them orientated quickly :)

                // Assign all tools to kin automatically
                var tools = Engine.GlobalInventory.PeekItems("Tool").ToArray();
                // Runs over a snapshot taken before the loop, since the loop body removes tools
                // from the global inventory. Each inventory entry hands out at most one unit, to
                // one kin.
                foreach (var tool in tools)
                {
                    var prefab = GetToolPrefab(tool);
                    // Tools with no registered prefab have no skill requirements to match and are
                    // left in the inventory.
                    if (prefab == null)
                    {
                        continue;
                    }

                    var toolInfo = prefab.GetComponent<Tool>();
                    // The first skill requirement decides which kin should get the tool.
                    var primarySkill = toolInfo.SkillRequirements[0];

                    // Only kin with an empty toolbelt that lack this tool and have the primary
                    // skill qualify. A kin that receives a tool is therefore passed over for every
                    // later tool in the loop.
                    var kinWhoNeedThisTool = KinInfo.AllKin.Where(k => k.FindChild("Tool", true).GetComponent<Burden>().HasItem(new Item(tool.Block, 1)) == false &&
                    k.FindChild("Tool", true).GetComponent<Burden>().CurrentBurden == 0 && // Only give 1st tool, forcing them to craft, since this is a tutorial.
                    k.GetComponent<AssignedSkills>().Skills.Any(s => s.SkillName == primarySkill.SkillName)); // Try and be a bit smart about how we hand out the tools
                    
                    // Example: if qualifying kin rate 3 and 5 in the skill, the kin rated 5 comes
                    // first and gets the tool. First cannot fail here because the filter above
                    // required the skill.
                    var capableKin = kinWhoNeedThisTool.OrderByDescending(k => k.GetComponent<AssignedSkills>().Skills.First(s => s.SkillName == primarySkill.SkillName).Rating).ToArray(); // The kin who is best at the tool's skill gets it.
                    
                    if (capableKin.Length > 0)
                    {
                        var lucky = capableKin.First();
                        var luckyTools = lucky.FindChild("Tool", true).GetComponent<Burden>();
                        luckyTools.AddToInventory(new Item[] { new Item(tool.Block, 1) });
                        Engine.GlobalInventory.RemoveItem(new Item(tool.Block, 1));
                        // Marks the kin as able to do the work that goes with the tool it was just
                        // given.
                        lucky.GetComponent<KinInfo>().SetWorkable(tool, true);
                    }
                }

                // Give free stuff to everyone who doesn't have anything allocated to them
                for (int i = 0; i < KinInfo.AllKin.ToArray().Length; i++)
                {
                    // Every kin still left with no workable job gets Cooking and egg collecting.
                    // It also gets Shepherding about one time in three, since Next(3) yields 0, 1
                    // or 2 and only 1 enables it.
                    var kin = KinInfo.AllKin.ToArray()[i];
                    var ki = kin.GetComponent<KinInfo>();
                    if (ki.WorkableCount() == 0)
                    {
                        ki.SetWorkable(KinInfo.WorkType.Cooking, true);
                        ki.SetWorkable(KinInfo.WorkType.FarmingCollecting, true);
                        ki.SetWorkable(KinInfo.WorkType.FarmingShepherding, HelperMethods.Random.Next(3) == 1);
                    }
                }
            }

            // Subscribes before building, so any later change to the global inventory rebuilds the
            // tool icons and refreshes the kin rows.
            Engine.GlobalInventory.PropertyNotification.OnPropertyChanged += GlobalInventoryChanged;
            // Cleared before PopulateKin, because ConfigureMatrix uses Add and would throw on a
            // kin already in the lookup.
            matrixLookup.Clear();
            PopulateAvailableTools();
            PopulateKin();
            // Sets the first Scrollbar found, inactive ones included, to 1, the top of a vertical
            // bar.
            this.GetComponentsInChildren<Scrollbar>(true)[0].value = 1f;

            var rt = this.GetComponentInChildren<ScrollRect>().gameObject.FindChild("Content", true).GetComponent<RectTransform>();
            rt.localPosition = new UnityEngine.Vector3(rt.localPosition.x, -10000, rt.localPosition.z);

            Engine.GameManager.SetGameSpeedPaused(1);
        }

        /// <summary>
        /// Matches the item's block definition name against each registered tool's
        /// ObjectDetails.ObjectName and returns the first match, or null when no tool matches.
        /// </summary>
        private GameObject GetToolPrefab(Item t)
        {
            var blockName = t.Block.GetDefinition().Name;
            foreach (var tool in Engine.ToolRegister.Tools)
            {
                var info = tool.GetComponent<ObjectDetails>();
                if (info.ObjectName == blockName)
                {
                    return tool;
                }
            }
            return null;
        }

        /// <summary>
        /// The property name is ignored; any change rebuilds the whole tool strip and refreshes
        /// every kin row, and the tick box handlers also call this directly with an empty string.
        /// </summary>
        private void GlobalInventoryChanged(string pn)
        {
            PopulateAvailableTools();
            foreach (var kin in matrixLookup)
            {
                RefreshMatrix(kin.Key, kin.Value);
            }
        }

        /// <summary>
        /// Destroys and recreates the icons on each call, so the strip always mirrors the
        /// inventory's current state.
        /// </summary>
        private void PopulateAvailableTools()
        {
            availableToolsParent.gameObject.DestroyChildren();
            // One icon per inventory entry, and each icon shows the entry's quantity.
            var availableTools = Engine.GlobalInventory.PeekItems("Tool"); // Only tools not allocated to kin.
            foreach (var item in availableTools)
            {
                var icon = GameObject.Instantiate(toolIconPrefab);
                ConfigureAvailableToolIcon(item, icon);
            }
        }

        /// <summary>
        /// The icon's name and sprite both come from the block definition name, so a sprite
        /// resource with that name is expected; the tooltip shows the friendly name.
        /// </summary>
        private void ConfigureAvailableToolIcon(Item tool, GameObject icon)
        {
            icon.name = tool.Block.GetDefinition().Name;
            icon.FindChild("Image", true).GetComponent<Image>().sprite = Resources.Load<Sprite>(tool.Block.GetDefinition().Name);
            icon.FindChild("Quantity", true).GetComponent<Text>().text = tool.Quantity.ToString();
            icon.GetOrAddComponent<SmartTooltip>().ToolTipText = tool.Block.GetDefinition().FriendlyName;
            icon.transform.SetParent(availableToolsParent, false);
        }

        /// <summary>
        /// Builds one allocation row per kin from scratch; each row is registered in matrixLookup
        /// while it is configured.
        /// </summary>
        private void PopulateKin()
        {
            kinParent.gameObject.DestroyChildren();
            foreach (var kin in KinInfo.AllKin)
            {
                var allocationRow = GameObject.Instantiate(kinAllocationPrefab);
                ConfigureMatrix(kin, allocationRow);
            }
        }

        /// <summary>
        /// Creates a kin's row: registers it in the lookup, sets the name, draws the toolbelt, sets
        /// the tick boxes, and parents the row last.
        /// </summary>
        private void ConfigureMatrix(GameObject kin, GameObject matrix)
        {
            matrixLookup.Add(kin, matrix);
            matrix.FindChild("KinName", true).GetComponent<Text>().text = kin.GetComponent<KinInfo>().FullName;
            var toolBelt = kin.FindChild("Tool", true).GetComponent<Burden>();
            var toolbelt = matrix.FindChild("Toolbelt", true);
            toolbelt.gameObject.DestroyChildren();
            // One icon per toolbelt slot, so empty slots also get an icon (with a null sprite) and
            // the belt keeps its width.
            for (int i = 0; i < toolBelt.Inventory.Length; i++)
            {
                var icon = GameObject.Instantiate(toolIconPrefab);
                ConfigureToolBeltIcon(toolBelt.Inventory[i], icon, toolbelt);
            }

            ToggleWorkTickBoxes(kin, matrix);

            matrix.transform.SetParent(kinParent, false);
        }

        /// <summary>
        /// Redraws the toolbelt and tick boxes of a row that already exists. Kin with no Health
        /// component, or whose health is Dead, are skipped and their row stays as it was.
        /// </summary>
        private void RefreshMatrix(GameObject kin, GameObject matrix)
        {
            var health = kin.GetComponent<Health>();
            if (health == null || health.Status == HealthState.Dead)
            {
                return;
            }

            var toolBelt = kin.FindChild("Tool", true).GetComponent<Burden>();
            var toolbelt = matrix.FindChild("Toolbelt", true);
            toolbelt.gameObject.DestroyChildren();
            for (int i = 0; i < toolBelt.Inventory.Length; i++)
            {
                var icon = GameObject.Instantiate(toolIconPrefab);
                ConfigureToolBeltIcon(toolBelt.Inventory[i], icon, toolbelt);
            }

            ToggleWorkTickBoxes(kin, matrix);
        }

        /// <summary>
        /// A tool job is usable when a spare tool is in the global inventory and the belt is not
        /// full, or when the kin already carries that tool. Example: a kin holding three tools but
        /// no axe, with a spare axe available, has Hunting and Logging greyed out with the
        /// tool-limit tooltip. With one tool and no spare hoe, Crops is greyed out with the
        /// craft-another-hoe tooltip.
        /// </summary>
        private void ToggleWorkTickBoxes(GameObject kin, GameObject matrix)
        {
            var kinInfo = kin.GetComponent<KinInfo>();
            var tb = kin.FindChild("Tool", true).GetComponent<Burden>();

            var full = tb.CurrentBurden >= TOOLBELT_MAX_SLOTS;
            var hasHoe = tb.HasItem(hoe);
            var hasAxe = tb.HasItem(axe);
            var hasHammer = tb.HasItem(hammer);
            var hasShears = tb.HasItem(shears);
            var hasBucket = tb.HasItem(bucket);
            var hasPick = tb.HasItem(pick);
            // Taken before the tick boxes are set, for the research rule below.
            var researching = kinInfo.IsWorkable(KinInfo.WorkType.Research);

            ConfigureTickbox(kinInfo, matrix, "TickboxCrops", (Engine.GlobalInventory.HasItem(hoe) && !full) || hasHoe, KinInfo.WorkType.FarmingCrops, full ? string.Format("Each Kin can only have {0} tools at a time", TOOLBELT_MAX_SLOTS) : string.Format("You need to craft another {0}", "Hoe!"));
            ConfigureTickbox(kinInfo, matrix, "TickboxHunting", (Engine.GlobalInventory.HasItem(axe) && !full) || hasAxe, KinInfo.WorkType.FarmingHunting, full ? string.Format("Each Kin can only have {0} tools at a time", TOOLBELT_MAX_SLOTS) : string.Format("You need to craft another {0}", "Axe!"));
            ConfigureTickbox(kinInfo, matrix, "TickboxShearing", (Engine.GlobalInventory.HasItem(shears) && !full) || hasShears, KinInfo.WorkType.FarmingShearing, full ? string.Format("Each Kin can only have {0} tools at a time", TOOLBELT_MAX_SLOTS) : string.Format("You need to craft another {0}", "set of Shears!"));
            ConfigureTickbox(kinInfo, matrix, "TickboxMilking", (Engine.GlobalInventory.HasItem(bucket) && !full) || hasBucket, KinInfo.WorkType.FarmingMilking, full ? string.Format("Each Kin can only have {0} tools at a time", TOOLBELT_MAX_SLOTS) : string.Format("You need to craft another {0}", "Bucket!"));
            ConfigureTickbox(kinInfo, matrix, "TickboxMining", (Engine.GlobalInventory.HasItem(pick) && !full) || hasPick, KinInfo.WorkType.LabouringMining, full ? string.Format("Each Kin can only have {0} tools at a time", TOOLBELT_MAX_SLOTS) : string.Format("You need to craft another {0}", "Pick!"));
            ConfigureTickbox(kinInfo, matrix, "TickboxCrafting", (Engine.GlobalInventory.HasItem(hammer) && !full) || hasHammer, KinInfo.WorkType.LabouringCrafting, full ? string.Format("Each Kin can only have {0} tools at a time", TOOLBELT_MAX_SLOTS) : string.Format("You need to craft another {0}", "Hammer!"));
            ConfigureTickbox(kinInfo, matrix, "TickboxLogging", (Engine.GlobalInventory.HasItem(axe) && !full) || hasAxe, KinInfo.WorkType.LabouringLogging, full ? string.Format("Each Kin can only have {0} tools at a time", TOOLBELT_MAX_SLOTS) : string.Format("You need to craft another {0}", "Axe!"));
            // Jobs without tools are always usable, so their tooltip text is never shown.
            ConfigureTickbox(kinInfo, matrix, "TickboxCooking", true, KinInfo.WorkType.Cooking, string.Empty);
            ConfigureTickbox(kinInfo, matrix, "TickboxShepherding", true, KinInfo.WorkType.FarmingShepherding, string.Empty);
            ConfigureTickbox(kinInfo, matrix, "TickboxCollecting", true, KinInfo.WorkType.FarmingCollecting, string.Empty);
            ConfigureTickbox(kinInfo, matrix, "TickboxResearch", researching || KinInfo.AllKin.Select(k => k.GetComponent<KinInfo>()).All(k => !k.IsWorkable(KinInfo.WorkType.Research)),/* Ability to cancel him researching if need be without having to assign someone else to take his place. Still cant assign 2 researchers */ KinInfo.WorkType.Research, "You can only have 1 Kin researching at a time");
        }

        /// <summary>
        /// Sets one tick box's skill rating, look, tooltip and state, and installs the handler that
        /// updates the kin's work flag and moves the job's tool.
        /// </summary>
        private void ConfigureTickbox(KinInfo kinInfo, GameObject matrix, string tickboxName, bool useable, KinInfo.WorkType workType, string tooltipText)
        {
            var requiredTool = workTools[workType];

            var container = matrix.FindChild(tickboxName, true);
            // The kin's AssignedSkills must include the skill for this work type, or First throws.
            container.FindChild("SkillRating").GetComponent<Text>().text = kinInfo.GetComponent<AssignedSkills>().Skills.First(s => s.SkillName == KinInfo.GetWorkSkill(workType)).Rating.ToString();
            var image = container.GetComponent<Image>();
            // Unusable boxes turn dark grey with a filled centre, and only they carry a tooltip.
            image.color = useable ? Color.white : new Color(0.3f, 0.3f, 0.3f);
            image.fillCenter = !useable;
            var tt = container.gameObject.GetOrAddComponent<SmartTooltip>();
            tt.ToolTipText = useable ? string.Empty : tooltipText;

            var toggle = container.GetComponentInChildren<Toggle>();
            toggle.interactable = useable;
            // Listeners are removed before isOn is set, so setting it does not run the handler and
            // move tools. Handlers left from earlier refreshes are dropped at the same time.
            toggle.onValueChanged.RemoveAllListeners();
            // An unusable box shows as unticked even when the kin has that work flagged.
            toggle.isOn = useable && kinInfo.IsWorkable(workType);
            toggle.onValueChanged.AddListener(new UnityAction<bool>((bool on) =>
            {
                var wt = workType;
                var localInfo = kinInfo;
                Item tool = requiredTool;
                localInfo.SetWorkable(wt, on);
                // Work whose tool block has ID 0 only changes the flag and refreshes the screen;
                // no tool moves.
                if (tool.Block.ID != 0)
                {
                    Burden kin = localInfo.gameObject.FindChild("Tool", true).GetComponent<Burden>();
                    if (on)
                    {
                        // A kin carries at most one copy of each tool, so ticking a second job
                        // that uses the same tool moves nothing.
                        if (!kin.HasItem(tool))
                        {
                            kin.AddToInventory(new Item[] { tool });
                            Engine.GlobalInventory.RemoveItem(tool);
                        }
                    }
                    else
                    {
                        if (kin.HasItem(tool))
                        {
                            // Does any other work type use that same tool?
                            var hasWorkWithSameTool = false;
                            // Finds other work types with the same tool block. Example: unticking
                            // Hunting while Logging stays ticked keeps the axe on the belt.
                            var otherTRs = workTools.Where(entry => entry.Value.Block.ID == tool.Block.ID && entry.Key != workType);
                            foreach (var otherTr in otherTRs)
                            {
                                if (localInfo.IsWorkable(otherTr.Key))
                                {
                                    hasWorkWithSameTool = true;
                                    break;
                                }
                            }

                            if (!hasWorkWithSameTool)
                            {
                                kin.RemoveItem(tool);
                                Engine.GlobalInventory.AddToInventory(new Item[] { tool });
                            }
                        }
                    }
                    // Both inventories are refreshed before the rebuild, so the tool strip and
                    // every row, including this kin's tool limit, reflect the move.
                    kin.Refresh();
                    Engine.GlobalInventory.Refresh();
                    GlobalInventoryChanged(string.Empty);
                }
                else
                {
                    GlobalInventoryChanged(string.Empty);
                }
            }));
        }

        /// <summary>
        /// Draws one toolbelt slot; a block with ID 0 gets no sprite, so an empty slot shows blank.
        /// </summary>
        private void ConfigureToolBeltIcon(KeyValuePair<Block, int> item, GameObject icon, Transform parent)
        {
            icon.name = item.Key.GetDefinition().Name;
            icon.FindChild("Image", true).GetComponent<Image>().sprite = item.Key.ID == 0 ? null : Resources.Load<Sprite>(item.Key.GetDefinition().Name);
            // Quantity is hidden, since a kin carries one of each tool.
            icon.FindChild("Quantity", true).gameObject.SetActive(false);
            icon.GetOrAddComponent<SmartTooltip>().ToolTipText = item.Key.GetDefinition().FriendlyName;
            icon.transform.SetParent(parent, false);
        }
    }
}
