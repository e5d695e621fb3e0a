/*
 * Runs the quarry zone settings panel, where the player picks a mining depth, whether blocks above
 * are included and which kin work the zone, then confirms, cancels, quits or stops it. Init must
 * hand over the zone manager before Start reads it to fill the kin toggles, the include-above
 * toggle and the depth field. Game controls stay disabled while the panel is enabled. Confirming
 * writes the settings back through ApplyChanges. Every button path ends by destroying the panel,
 * and all but confirm clear the flag that lets a nearby kin object to mining during a starvation
 * event.
 */
namespace Assets.Code.UI.ZoneManagement
{
    using Assets.Code.Attributes;
    using Assets.Code.Library;
    using Assets.Code.UI.Selection;
    using Assets.Code.UI.Taskbar;
    using Assets.Code.Utility;
    using static Assets.Code.Utility.Engine;
    using Assets.Code.World;
    using Assets.Code.Zones;

    using System.Linq;

    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;

    public class QuarryManager : MonoBehaviour
    {
        /// <summary>
        /// Set by Init; Start, OK and stop dereference it, so Init has to run before Start.
        /// </summary>
        private QuarryZoneManager zoneManager;
        /// <summary>
        /// Null when the one-argument Init was used.
        /// </summary>
        private SelectionManager selectionManager;

        [Header("Controls")]
        [SerializeField]
        private InputField mineLevelInputField;
        [SerializeField]
        private Toggle includeAboveToggle;
        [SerializeField]
        private Transform kinParent;
        [SerializeField]
        private GameObject ladderErrorLabel;
        [SerializeField]
        private GameObject hintDialog;
        [SerializeField]
        private Button okButton;
        [SerializeField]
        private Button cancelButton;
        [SerializeField]
        private Button stopButton;
        [SerializeField]
        private Button quitButton;

        [Header("Prefabs")]
        [SerializeField]
        private GameObject kinTogglePrefab;

        /// <summary>
        /// Static, so it is shared by every panel instance. Only the first confirmed panel shows
        /// the hint dialog, and until then an unstarted zone has include-above forced on.
        /// </summary>
        private static bool firstRun = true;
        /// <summary>
        /// Written by int.TryParse in ValidateMiningLevel and set to 0 when the text doesn't parse.
        /// OK is then disabled, so that 0 is never applied.
        /// </summary>
        private int mineLevel;
        /// <summary>
        /// True from Start. Cancel, quit and stop clear it so that OnDisable skips the speech when
        /// the panel closes that way.
        /// </summary>
        private bool displayKinSpeech;

        private void OnEnable()
        {
            // Controls stay off while the panel is active; OnDisable turns them back on.
            Controls.Instance.DisableControls();
        }

        // Define what happens when this script becomes disabled
        private void OnDisable()
        {
            // Enable controls again.
            if (Controls.Instance != null)
            {
                Controls.Instance.EnableControls();
            }

            // Of the button paths, only OK reaches here with the flag still set, because the
            // others clear it before SetActive(false) or Destroy runs OnDisable.
            if (this.displayKinSpeech && EventManager.Instance.IsEventActive<StarvationImminentEvent>())
            {
                // hit is the block under the cursor; the kin nearest it by squared distance does
                // the speaking, and squared distance gives the same order without a square root.
                Coordinate hit;
                Coordinate adjacent;
                HelperMethods.GetBlockAtCursorCollider(out hit, out adjacent);

                // Nearest kin
                GameObject kin = KinInfo.AllKin.OrderBy(k => (k.transform.position - hit.ToVector3()).sqrMagnitude).First();
                var speak = kin.GetComponent<UI.Speech.SpeechManager>();
                speak.Say("StarvationInvalidWork", new UI.Speech.SpeechTag("worktype", "mining"));
            }
        }

        // Passes information to the quarry manager.
        public void Init(QuarryZoneManager zoneManager)
        {
            this.Init(zoneManager, null);
        }

        // Passes information to the quarry manager.
        public void Init(QuarryZoneManager zoneManager, SelectionManager selectionManager)
        {
            this.zoneManager = zoneManager;
            this.selectionManager = selectionManager;
        }

        // Use this for initialization
        private void Start()
        {
            this.displayKinSpeech = true;
            // Clears toggles left under the parent before PopulateWorkers adds one per eligible
            // kin.
            this.kinParent.gameObject.DestroyChildren();

            this.SetupButtons();
            this.PopulateWorkers();

            // Setup the include block above toggle
            this.includeAboveToggle.isOn = this.zoneManager.IncludeBlocksAbove;

            // Once the zone has started, the toggle is locked to its stored value. On the first
            // panel, an unstarted zone defaults to including blocks above.
            if (this.zoneManager.Started)
            {
                // If already started we don't want to change this
                this.includeAboveToggle.interactable = false;
            }
            else if (firstRun)
            {
                this.includeAboveToggle.isOn = true;
            }

            // Setup select events
            mineLevelInputField.onValueChanged.AddListener(ValidateMiningLevel);

            // Setup the mining level.
            mineLevelInputField.text = this.zoneManager.MiningDepth == 0 ? "5" : this.zoneManager.MiningDepth.ToString();
            // The validation listener is registered before the text is set, so every later edit is
            // rechecked. A stored depth of 0 shows as 5. The argument here is never read:
            // validation parses the field's text, so this call checks what was just written, e.g.
            // a stored depth of 8 rather than 5.
            this.ValidateMiningLevel("5");
        }

        // Sets up the on click events.
        private void SetupButtons()
        {
            // RemoveAllListeners drops the listeners added from script, so running SetupButtons
            // again doesn't stack handlers.
            this.okButton.onClick.RemoveAllListeners();
            this.okButton.onClick.AddListener(
                () =>
                    {
                        // Assign chosen kin.
                        this.ApplyChanges();

                        // On the first confirm the panel stays alive behind the hint dialog, and
                        // the dialog's footer button destroys it instead. Later confirms destroy
                        // it at once.
                        if (firstRun)
                        {
                            firstRun = false;
                            this.hintDialog.SetActive(true);

                            // The first Button under the dialog's Footer child becomes the exit,
                            // and its listeners are replaced so that it destroys this panel.
                            Button exitButton = this.hintDialog.FindChild("Footer", true).GetComponentInChildren<Button>();
                            exitButton.onClick.RemoveAllListeners();
                            exitButton.onClick.AddListener(() => Destroy(this.gameObject));
                        }
                        else
                        {
                            // Destroy the gui object.
                            Destroy(this.gameObject);
                        }
                        TaskbarManager.Instance.Deselect();
                    });

            this.cancelButton.onClick.RemoveAllListeners();
            this.cancelButton.onClick.AddListener(
                () =>
                    {
                        // Cleared before SetActive(false), which runs OnDisable immediately, so no
                        // kin speech follows a cancel.
                        this.displayKinSpeech = false;

                        this.gameObject.SetActive(false);

                        // Only when the two-argument Init supplied a selection manager are the
                        // selection and the zone's GameObject torn down along with the panel.
                        if (this.selectionManager != null)
                        {
                            // Destroy selection manager first to avoid loop.
                            this.selectionManager.Destroy(false);

                            Destroy(this.zoneManager.gameObject);
                        }

                        // Destroy the gui object.
                        Destroy(this.gameObject);
                        TaskbarManager.Instance.Deselect();
                    });

            this.quitButton.onClick.RemoveAllListeners();
            this.quitButton.onClick.AddListener(
                () =>
                    {
                        // Same teardown as cancel, including the ordering of the flag before
                        // SetActive(false).
                        this.displayKinSpeech = false;

                        this.gameObject.SetActive(false);

                        if (this.selectionManager != null)
                        {
                            // Destroy selection manager first to avoid loop.
                            this.selectionManager.Destroy(false);

                            Destroy(this.zoneManager.gameObject);
                        }

                        // Destroy the gui object.
                        Destroy(this.gameObject);
                        TaskbarManager.Instance.Deselect();
                    });

            this.stopButton.onClick.RemoveAllListeners();
            this.stopButton.onClick.AddListener(
                () =>
                    {
                        this.displayKinSpeech = false;
                        // Disabled before StopZone so the button can't be used again while the
                        // panel still exists.
                        this.stopButton.interactable = false;

                        // Stop the zone
                        this.zoneManager.StopZone();

                        this.gameObject.SetActive(false);

                        // Destroy the gui object.
                        Destroy(this.gameObject);
                    });
            // A zone that is already being destroyed can't be stopped from this panel.
            this.stopButton.interactable = !this.zoneManager.Destroying;
        }

        // Applies changes to the quarry.
        private void ApplyChanges()
        {
            // Only OK reaches here, and OK is interactable only after ValidateMiningLevel has
            // parsed a depth with enough ladders, so mineLevel holds that depth.
            this.zoneManager.SetMiningDepth(this.mineLevel);
            this.zoneManager.IncludeBlocksAbove = includeAboveToggle.isOn;

            // Assign chosen kin.
            foreach (Transform t in kinParent)
            {
                Toggle toggle = t.GetComponent<Toggle>();
                // PopulateWorkers named each toggle after its kin's GameObject, so the name links
                // the toggle back to its kin. Both ticked and unticked kin are written, so
                // unticking removes an existing assignment.
                GameObject kin = KinInfo.AllKin.First(k => k.name == t.gameObject.name);

                if (toggle.isOn)
                {
                    this.zoneManager.AssignKin(kin);
                }
                else
                {
                    this.zoneManager.UnAssignKin(kin);
                }
            }
        }

        // Adds living kin that are able to mine to the UI.
        private void PopulateWorkers()
        {
            bool autoSelectFirstWorker = false;
            foreach (GameObject worker in KinInfo.AllKin)
            {
                // Dead kin get no toggle, so ApplyChanges neither assigns nor unassigns them.
                if (worker.GetComponent<Health>().Status == HealthState.Dead)
                {
                    continue;
                }

                KinInfo info = worker.GetComponent<KinInfo>();
                // Only kin workable for labouring and mining get a toggle.
                if (info.IsWorkable(KinInfo.WorkType.LabouringMining))
                {
                    GameObject newBlock = Instantiate(this.kinTogglePrefab);
                    newBlock.name = info.gameObject.name;
                    Toggle toggle = newBlock.GetComponent<Toggle>();

                    newBlock.FindChild("Label", true).GetComponent<Text>().text = info.FullName;
                    toggle.isOn = this.zoneManager.IsAssigned(worker);

                    // With no kin assigned yet, the first eligible worker is pre-ticked. For
                    // example, with kin A dead, B and C eligible and zero assignees, B is ticked
                    // and C is not.
                    if (this.zoneManager.Assignees.Count == 0 && !autoSelectFirstWorker)
                    {
                        autoSelectFirstWorker = true;
                        toggle.isOn = true;
                    }

                    // Passing false keeps the prefab's local layout instead of preserving its
                    // world position under the new parent.
                    newBlock.transform.SetParent(kinParent, false);
                }
            }
        }

        // Checks to see if the mining level is valid.
        private void ValidateMiningLevel(string value)
        {
            // Parses the field itself, not the value argument. Unparseable text disables OK.
            if (int.TryParse(this.mineLevelInputField.text, out this.mineLevel))
            {
                // See if there are enough ladders.
                int ladderShortage = this.zoneManager.LaddersConsumed - this.mineLevel;
                // The shortage is negative when the depth exceeds the ladders the zone has used.
                // For example, LaddersConsumed 3 and depth 5 give -2, so 2 ladders must be in the
                // global inventory, or the error label shows.
                if (ladderShortage < 0)
                {
                    // Check if another quarry has been created and destroyed.
                    this.ladderErrorLabel.SetActive(!Engine.GlobalInventory.HasItem(new Item(Engine.BlockManager.CreateBlock("Ladder"), -ladderShortage)));
                }
                else
                {
                    // A depth at or below LaddersConsumed needs no further ladders.
                    this.ladderErrorLabel.SetActive(false);
                }

                // OK is enabled exactly when no ladder shortfall is shown.
                this.okButton.interactable = !this.ladderErrorLabel.activeSelf;
            }
            else
            {
                this.okButton.interactable = false;
            }
        }
    }
}
