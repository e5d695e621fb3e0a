/*
 * Builds the info panel for one selected kin. BuildDialog loads the shared prefabs once and
 * creates the dialog under the task bar. It then clones the kin into a preview model that is drawn
 * through the render texture, adds an Info tab and a separate Details dialog, and shows the first
 * tab. Each button in the Details dialog clears its right pane and refills it with text sections:
 * occupations, relationships (including unborn babies found in cots), skills or thoughts. Every
 * frame, Update copies the real kin's rotation and held tool onto the clone. The other tab
 * builders subscribe closures to property-change notifications, and Destroy removes those
 * subscriptions before the base cleanup runs.
 */
namespace Assets.Code.UI.InfoDialog
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Assets.Code.Attributes;
	using Assets.Code.Commands;
	using Assets.Code.Commands.Actions;
	using Assets.Code.Commands.Skills;
	using Assets.Code.Library;
	using Assets.Code.Utility;
	using global::Code.Relationships;
	using UnityEngine;
	using UnityEngine.UI;

	/// <summary>
	/// The KinInfoBuilder class builds the content for a "kin-info" infoPanel to show any information
	/// about a kin. It extends the base class, InfoBuilderBase.
	/// </summary>
	public class KinInfoBuilder : InfoBuilderBase
	{
		#region Inspector Members
		#pragma warning disable // Disable all warnings

		/// <summary>
		/// Icon instantiated three times each time the inventory tab rebuilds its toolbelt row.
		/// </summary>
		[Header("KinInfo Config")]
		[SerializeField]
		private GameObject toolBeltIconPrefab;

		/// <summary>
		/// Container panel that CreateSkillsTab fills with one live progress bar per assigned
		/// skill.
		/// </summary>
		[SerializeField]
		private GameObject skillsPanelPrefab;

		/// <summary>
		/// Container used by both the thoughts tab and the relationships tab.
		/// </summary>
		[SerializeField]
		private GameObject thoughtsPanelPrefab;

		#pragma warning restore
		#endregion

		/// <summary>
		/// Static, so all builders share these. GetPrefabs loads them from Resources the first time
		/// BuildDialog runs.
		/// </summary>
		private static GameObject kinDetailsDialogPrefab;
		private static GameObject sectionPanelPrefab;
		private static GameObject labelPrefab;

		/// <summary>
		/// Both rotation points are set only for a living kin. Update mirrors rotation and tools
		/// only while both are non-null.
		/// </summary>
		private GameObject cloneRotPoint;
		private GameObject kinRotPoint;
		private GameObject selectedKin;
		/// <summary>
		/// Assigned in BuildDialog before the preview and tabs are built, because every pane and
		/// tab reads from it.
		/// </summary>
		private KinInfo kinInfo;

		/// <summary>
		/// The Details dialog is parented under the canvas's Dialogs object rather than under the
		/// dialog instance, so Destroy removes it explicitly.
		/// </summary>
		private GameObject dialog;

		// Holding object for tool of real kin
		private GameObject kinToolSlot;

		// Holding object for tool of clone
		private GameObject cloneToolSlot;

		// Events to unsubscribe from when the dialog is destoyed
		private Action<string> inventoryUpdateable;

		/// <summary>
		/// Set only when the inventory tab is built. Destroy checks it for null before
		/// unsubscribing.
		/// </summary>
		private Burden toolBurden;

		/// <summary>
		/// Handler that rebuilds the thoughts list. It is kept so Destroy can remove the same
		/// delegate from the kin's notifications.
		/// </summary>
		private Action<string> thoughtsUpdateable;

		public KinInfoBuilder()
        {
		}

		/// <summary>
		/// Drops the tool-slot references so Update and TrackTool stop touching them. It then
		/// unsubscribes both closures, so later property changes on the tool or the kin no longer
		/// rebuild panels owned by this builder, and finally runs base cleanup and destroys the
		/// separately parented Details dialog.
		/// </summary>
		public override void Destroy()
		{
			kinToolSlot = null;
			cloneToolSlot = null;
			if (toolBurden != null)
				toolBurden.PropertyNotification.OnPropertyChanged -= inventoryUpdateable;
			if (kinInfo != null)
				kinInfo.PropertyNotification.OnPropertyChanged -= thoughtsUpdateable;

			base.Destroy();
			if (dialog != null)
				UnityEngine.Object.Destroy(dialog);
		}

        /// <summary>
        /// Only the first prefab is null-checked. The three loads always happen together, so that
        /// one check stands for all of them.
        /// </summary>
        private static void GetPrefabs()
        {
			if (kinDetailsDialogPrefab == null)
            {
				kinDetailsDialogPrefab = Resources.Load<GameObject>("KinDetailDialog");
				sectionPanelPrefab = Resources.Load<GameObject>("SectionPanel");
				labelPrefab = Resources.Load<GameObject>("Label");
			}
        }

		/// <summary>
		/// The order matters: prefabs and kinInfo must exist before the preview and tabs are built,
		/// and base.BuildDialog runs last, once the tab panels exist.
		/// </summary>
		protected override void BuildDialog(GameObject go)
		{
			GetPrefabs();

			instance = GameObject.Instantiate(dialogPrefab);
			instance.transform.SetParent(taskBarParent, false);
			instance.FindChild("RawImage", true).GetComponent<RawImage>().texture = renderTexture;
			tabHolder = instance.transform;
			tabButtonsHolder = instance.FindChild("ButtonsPanel", true);
			// CreateKinModel, both tab builders and the Details panes all read this field.
			kinInfo = go.GetComponent<KinInfo>();
			CreateKinModel(go);
			CreateBasicInfoTab(go); // Must aways be first
			CreateDetailsTab(go);
			// After the two builders run, index 0 is the Info stats panel and index 1 is the
			// Details dialog.
			ShowTabPanel(tabPanels[0]);
			base.BuildDialog(go);
		}

        /// <summary>
        /// The Details dialog is added to tabPanels like any other tab, so the "Details" tab button
        /// shows it. Its four side buttons swap what appears in its right pane.
        /// </summary>
        private void CreateDetailsTab(GameObject go)
        {
			dialog = GameObject.Instantiate(kinDetailsDialogPrefab);
			dialog.transform.SetParent(
				Engine.Canvas.FindChild("UserInterface", true).gameObject
				.FindChild("Dialogs", true), false);
			tabPanels.Add(dialog);

			// The dialog shows the same render texture as the main panel, so both display the one
			// preview clone.
			dialog.FindChild("KinModel", true).GetComponentInChildren<RawImage>().texture = renderTexture;

			dialog.FindChild("KinNameText", true).GetComponentInChildren<Text>().text = kinInfo.FullName;
			var left = dialog.FindChild("LeftPane", true).gameObject.FindChild("BottomPane", true);
			// Clears whatever the prefab already holds in the bottom pane before the four buttons
			// are added.
			left.gameObject.DestroyChildren();
			CreateDialogButton("Occupation", left, () => ShowOccupationPane(dialog));
			CreateDialogButton("Relationships", left, () => ShowRelationshipPane(dialog));
			CreateDialogButton("Skills", left, () => ShowSkillsPane(dialog));
			CreateDialogButton("Thoughts", left, () => ShowThoughtsPane(dialog));

			CreateTabButton("Details", dialog);

			// Thoughts is the pane shown when the dialog is first built.
			ShowThoughtsPane(dialog);
		}

        /// <summary>
        /// Maps work types to occupation names. Every work type whose name starts with "Farming"
        /// counts once as "Farmer", however many there are. With no matching work types, the
        /// section shows only its heading.
        /// </summary>
        private void ShowOccupationPane(GameObject dialog)
        {
			var right = dialog.FindChild("RightPane", true);
			right.gameObject.DestroyChildren();
			var workables = kinInfo.GetWorkables();
			var occupations = new List<string>();
			if (workables.Any(w => w.ToString().StartsWith("Farming")))
				occupations.Add("Farmer");
			if (workables.Any(w => w == KinInfo.WorkType.LabouringCrafting))
				occupations.Add("Crafter");
			if (workables.Any(w => w == KinInfo.WorkType.LabouringLogging))
				occupations.Add("Logger");
			if (workables.Any(w => w == KinInfo.WorkType.LabouringMining))
				occupations.Add("Miner");
			if (workables.Any(w => w == KinInfo.WorkType.Cooking))
				occupations.Add("Cook");
			if (workables.Any(w => w == KinInfo.WorkType.Research))
				occupations.Add("Researcher");
			CreateSection(right, "Occupations", occupations.ToArray());
		}

		private void ShowThoughtsPane(GameObject dialog)
		{
			var right = dialog.FindChild("RightPane", true);
			right.gameObject.DestroyChildren();
			// An empty thoughts collection produces a section with a heading and no labels.
			CreateSection(right, "Thoughts", kinInfo.Thoughts);
		}

		/// <summary>
		/// Each skill becomes a name/value row. RatingPct is formatted with "{0:0%}", so 0.756
		/// shows as "76%".
		/// </summary>
		private void ShowSkillsPane(GameObject dialog)
		{
			var assignedSkills = kinInfo.gameObject.GetComponent<AssignedSkills>();
			var right = dialog.FindChild("RightPane", true);
			right.gameObject.DestroyChildren();
			CreateStatsSection(right, "Skills", assignedSkills.Skills.Select(s => new Label(s.SkillName.ToString(), string.Format("{0:0%}", s.RatingPct))).ToArray());
		}

		/// <summary>
		/// Like CreateSection, but each row has a name and a value and is given a minimum height of
		/// 32 in the layout.
		/// </summary>
		private void CreateStatsSection(Transform parent, string heading, Label[] labels)
        {
			var panel = GameObject.Instantiate(sectionPanelPrefab);
			panel.transform.SetParent(parent, false);
			panel.FindChild("HeadingText", true).GetComponent<Text>().text = heading;
			foreach (var l in labels)
            {
				var attribute = GameObject.Instantiate(valueAttributePrefab);
				attribute.FindChild("Value", true).GetComponent<Text>().text = l.value;
				attribute.FindChild("Name", true).GetComponent<Text>().text = l.name;
				attribute.transform.SetParent(panel.transform, false);
				var layout = attribute.AddComponent<LayoutElement>();
				layout.minHeight = 32;
			}
		}

        /// <summary>
        /// Plain name/value pair passed to CreateStatsSection.
        /// </summary>
        private class Label
        {
			public string name;
			public string value;

			public Label(string name, string value)
            {
				this.name = name;
				this.value = value;
            }
        }

        /// <summary>
        /// Merges recorded relationships with babies still in cots. childList holds babies of this
        /// kin or its partner. otherChildList holds babies of the parents and is shown as siblings;
        /// it is filled only when Parent1 is set, and Parent2 is consulted only then. For example,
        /// with no recorded siblings and one cot baby of Parent1, Siblings lists just that baby's
        /// name. When both sources are empty, the section shows "None".
        /// </summary>
        private void ShowRelationshipPane(GameObject dialog)
        {
			var right = dialog.FindChild("RightPane", true);
			right.gameObject.DestroyChildren();

			var childList = FindBabbies(kinInfo).ToArray();
			var otherChildList = new string[0];
			if (kinInfo.Parent1 != null)
				otherChildList = FindBabbies(kinInfo.Parent1.GetComponent<KinInfo>())
							.Concat(kinInfo.Parent2 != null ? FindBabbies(kinInfo.Parent2.GetComponent<KinInfo>()) : Enumerable.Empty<string>()).ToArray();

			CreateSection(right, "Partner", kinInfo.Partner == null ? "None" : kinInfo.Partner.GetComponent<KinInfo>().FullName);
			CreateSection(right, "Parents", 
				kinInfo.Parent1 == null ? "None" : kinInfo.Parent1.GetComponent<KinInfo>().FullName,
				kinInfo.Parent2 == null ? "None" : kinInfo.Parent2.GetComponent<KinInfo>().FullName);
			CreateSection(right, "Siblings", 
				kinInfo.Siblings.Any() ? kinInfo.Siblings.Select(c => c.GetComponent<KinInfo>().FullName).Concat(otherChildList).ToArray() :
				otherChildList.Any() ? otherChildList : new[] { "None" });
			CreateSection(right, "Children", kinInfo.Children.Any() ? 
				kinInfo.Children.Select(c => c.GetComponent<KinInfo>().FullName).Concat(childList).ToArray() : 
				childList.Any() ? childList : new[] { "None" });
		}

		/// <summary>
		/// A lazy iterator. The cot list is copied into an array when enumeration starts, and each
		/// cot that holds a baby and has this kin or its partner as either parent yields its
		/// BabbyName.
		/// </summary>
		private IEnumerable<string> FindBabbies(KinInfo ki)
        {
			var cots = CotController.AllCots.ToArray();
			foreach (var cc in cots)
			{
				if (cc.HasBabby && (cc.Parent1 == ki.gameObject || cc.Parent1 == ki.Partner || 
						cc.Parent2 == ki.gameObject || cc.Parent2 == ki.Partner))
				{
					yield return cc.BabbyName;
				}
			}
		}

		/// <summary>
		/// The params array lets callers pass single names, as the Partner section does, or whole
		/// arrays. Each string becomes one label under the heading.
		/// </summary>
		private void CreateSection(Transform parent, string heading, params string[] labels)
        {
			var panel = GameObject.Instantiate(sectionPanelPrefab);
			panel.transform.SetParent(parent, false);
			panel.FindChild("HeadingText", true).GetComponent<Text>().text = heading;
			foreach (var l in labels)
            {
				var label = GameObject.Instantiate(labelPrefab);
				label.GetComponent<Text>().text = l;
				label.transform.SetParent(panel.transform, false);
			}
		}

        /// <summary>
        /// Reuses the tab button prefab for the Details side buttons and runs the given action on
        /// click.
        /// </summary>
        private void CreateDialogButton(string label, Transform parent, Action action)
        {
			var button = GameObject.Instantiate(tabButtonPrefab);
			button.transform.SetParent(parent, false);
			button.GetComponentInChildren<Text>().text = label;
			button.GetComponent<Button>().onClick.AddListener(() => action());
		}

		/// <summary>
		/// Static rows (name, gender, age, status, relationship) are read once. The Action, Fatigue
		/// and Nutrition rows take lambdas so they can show current values.
		/// </summary>
		private void CreateBasicInfoTab(GameObject go)
        {
			var statsPanel = GameObject.Instantiate(statsPanelPrefab);
			statsPanel.transform.SetParent(tabHolder, false);
			tabPanels.Add(statsPanel);

			var wq = go.GetComponent<CommandQueue>();
			var health = go.GetComponent<Health>();

			CreateEditableValueAttribute("Name", kinInfo.FullName, n => kinInfo.SetName(n), statsPanel.transform);
			CreateValueAttribute("Gender", kinInfo.Gender.ToString(), statsPanel.transform);
			CreateValueAttribute("Age", string.Format("{0:0}", kinInfo.Age), statsPanel.transform);
			CreateValueAttribute("Status", health.GetOverallStatus(), statsPanel.transform);
			// Shows "Idle" when the command queue has no current command; otherwise it shows the
			// friendly name of that command's action type.
			CreateLiveValueAttribute("Action", () => (wq.CurrentCommand != null) ? ActionHelper.GetFriendlyName(wq.CurrentCommand.Action.ActionType) : "Idle", statsPanel.transform, 11); 
			CreateLiveProgressAttribute("Fatigue", () => health.Fatigue, statsPanel.transform);
			CreateLiveProgressAttribute("Nutrition", () => health.Hunger, statsPanel.transform);  
			CreateValueAttribute("Relationship", (kinInfo.Partner == null) ? "Single" : "In love with " + kinInfo.Partner.GetComponent<KinInfo>().FullName, statsPanel.transform);
			
			// The Death row, with the recorded reason, is added only for a dead kin.
			if (health.Status == HealthState.Dead)
			{
				CreateValueAttribute("Death", health.ReasonForDeath, statsPanel.transform);
			}
			
			CreateTabButton("Info", statsPanel);
		}

		// Realtime preview model
		private void CreateKinModel(GameObject go)
		{
			// Stored so the rotation point and tool slot of the real kin can be found for
			// mirroring.
			selectedKin = go;

			// Special case, kin is dead
			var health = go.GetComponent<Health>();
			// A dead kin previews as a clone of its tombstone child if it has one, and as a kin
			// clone otherwise.
			if (health.Status == HealthState.Dead)
			{
				// If kin already has a tombstone, clone it and move on
				var tombstone = go.FindChild("Tombstone", true);

				if (tombstone != null)
				{
					clonedAnimal = GameObject.Instantiate(tombstone.gameObject);
				}
				else
				{
					clonedAnimal = go.CloneKin();
				}
			}
			else
			{
				// Simple clone and rig
				clonedAnimal = go.CloneKin();
			}

			// Puts the clone and all its children on the ObjectRT layer.
			clonedAnimal.SetLayerRecursively(LayerMask.NameToLayer("ObjectRT"));
			clonedAnimal.transform.SetParent(objectHolder, false);
			// Places the clone at the origin of the object holder.
			clonedAnimal.transform.localPosition = Vector3.zero;

			// Remove any scripts from the cloned animal (except for an Animator, which we need for the animation)
			Engine.ConvertToDummyObject(clonedAnimal, new Type[] { typeof(Animator), typeof(KinInfoBuilder) });

			// Cleared first, so for a dead kin both stay null and Update does no mirroring.
			this.kinRotPoint = null;
			this.cloneRotPoint = null;

			// Animate preview (if kin isn't dead)
			if (health.Status != HealthState.Dead)
			{
				// As a compromise with having a full and separate rig for the preview (which seems like overkill) we use the
				// animation controller in conjunction with the player's actions to keep them in sync as much as possible.
				this.kinRotPoint = selectedKin.FindRotationPoint().gameObject; // Find game object to mirror
				this.cloneRotPoint = clonedAnimal.FindRotationPoint().gameObject;      // Find my game object

				// Mirror the animation
				var cloneAnimator = clonedAnimal.GetComponentInChildren<Animator>();
				cloneAnimator.Rebind(); // This forces the animator to be in sync

				// Mirror the action animation
				var actions = selectedKin.GetComponent<ActionsTaken>();
				actions.MirrorAnimation(cloneAnimator);

				// And set it playing
				actions.SetMirrorAnimation();

				// Mirror certain behaviours
				cloneRotPoint.transform.localRotation = Quaternion.identity;

				// Mirror tool use
				kinToolSlot = selectedKin.FindChild("LeftArm", true).gameObject.FindChild("ToolSlot", true).gameObject;
				// TrackTool uses both slots, and they are found only on this living-kin path,
				// which is also the only path that sets the rotation points Update checks.
				cloneToolSlot = cloneRotPoint.FindChild("LeftArm", true).gameObject.FindChild("ToolSlot", true).gameObject;
			}
		}

		public void PlayRandomActionSound(string actionOccuring) { return; }
		public void PlayRandom(string bankName) { return; }

		/// <summary>
		/// Runs base.Update every frame, then mirrors onto the clone only when a living kin was set
		/// up by CreateKinModel.
		/// </summary>
		protected override void Update()
		{
			// Keep rotation of kin consistent with the selected one
			base.Update();
			if (this.cloneRotPoint != null && this.kinRotPoint != null)
			{
				cloneRotPoint.transform.localRotation = kinRotPoint.transform.localRotation;

				// Mirror tool use
				TrackTool();
			}
		}

		/// <summary>
		/// Copies the kin's first held tool into the clone's empty slot and puts the copy on the
		/// ObjectRT layer. The copy is made only while the clone slot is empty and removed only
		/// when the kin's slot empties, so changing from one tool straight to another keeps the
		/// earlier copy.
		/// </summary>
		private void TrackTool()
		{
			if (kinToolSlot.transform.childCount > 0)
			{
				if (cloneToolSlot.transform.childCount == 0)
				{
					var kinTool = kinToolSlot.transform.GetChild(0).gameObject;
					var cloneTool = GameObject.Instantiate(kinTool.gameObject);
					cloneTool.transform.SetParent(cloneToolSlot.transform, false);
					cloneTool.SetLayerRecursively(LayerMask.NameToLayer("ObjectRT"));
				}
			}
			else
			{
				if (cloneToolSlot.transform.childCount > 0)
					cloneToolSlot.DestroyChildren();
			}
		}

		#region Dialog Tabs
		/// <summary>
		/// Builds a stats tab much like CreateBasicInfoTab, but here Age is live, Status comes from
		/// the Status enum, and the tab button is labelled "Stats".
		/// </summary>
		private void CreateStatsTab(GameObject go)
		{
			// Do Stats Tab
			var statsPanel = GameObject.Instantiate(statsPanelPrefab);
			statsPanel.transform.SetParent(tabHolder, false);
			tabPanels.Add(statsPanel);

			var wq = go.GetComponent<CommandQueue>();

			CreateEditableValueAttribute("Name", kinInfo.FullName, n => kinInfo.SetName(n), statsPanel.transform);
			CreateValueAttribute("Gender", kinInfo.Gender.ToString(), statsPanel.transform);
			CreateLiveValueAttribute("Age", () => string.Format("{0:0}", kinInfo.Age), statsPanel.transform, 11);
			CreateValueAttribute("Relationship", (kinInfo.Partner == null) ? "Single" : "In love with " + kinInfo.Partner.GetComponent<KinInfo>().FullName, statsPanel.transform);
			CreateLiveValueAttribute("Action", () => (wq.CurrentCommand != null) ? ActionHelper.GetFriendlyName(wq.CurrentCommand.Action.ActionType) : "Idle", statsPanel.transform, 11);

			var health = go.GetComponent<Health>();
			CreateValueAttribute("Status", health.Status.ToString(), statsPanel.transform);

			CreateLiveProgressAttribute("Fatigue", () => health.Fatigue, statsPanel.transform);
			CreateLiveProgressAttribute("Hunger", () => health.Hunger, statsPanel.transform);

			CreateTabButton("Stats", statsPanel);
		}

		/// <summary>
		/// Each assigned skill gets a live progress bar that reads its RatingPct through a lambda.
		/// </summary>
		private void CreateSkillsTab(GameObject go)
		{
			var skillPanel = GameObject.Instantiate(skillsPanelPrefab);
			skillPanel.transform.SetParent(tabHolder, false);
			tabPanels.Add(skillPanel);

			var skills = go.GetComponent<AssignedSkills>();
			foreach (var skill in skills.Skills)
			{
				// Reference within loop
				var s = skill; 
				CreateLiveProgressAttribute(skill.SkillName.ToString(), () => s.RatingPct, skillPanel.transform);
			}

			CreateTabButton("Skills", skillPanel);
		}

		/// <summary>
		/// Shows three toolbelt slots filled from the kin's "Tool" burden, and rebuilds them
		/// whenever that burden raises a property change.
		/// </summary>
		private void CreateKinInventoryTab(GameObject go)
		{
			var panel = GameObject.Instantiate(inventoryPanelPrefab);
			panel.transform.SetParent(tabHolder, false);
			tabPanels.Add(panel);

			toolBurden = go.FindChild("Tool", true).GetComponent<Burden>();
			var toolbelt = panel.FindChild("Toolbelt", true);
			var toolIcons = new List<GameObject>();

			// The closure ignores the property name, so any change triggers a full rebuild: old
			// icons are unregistered from despawnObjects, destroyed and forgotten, and then three
			// new ones are made.
			inventoryUpdateable = pn =>
			{
				despawnObjects.RemoveRange(toolIcons);
				toolIcons.ForEach(d => GameObject.Destroy(d));
				toolIcons.Clear();

				// Per the UI
				for (var i = 0; i < 3; i++)
				{
					var item = GameObject.Instantiate(toolBeltIconPrefab);
					item.transform.SetParent(null);
					item.transform.SetParent(toolbelt);

					var icon = item.FindChild("Image", true);
					// Fit to your storage space
					if (i < toolBurden.Inventory.Length)
					{
						var iitem = toolBurden.Inventory[i];
						icon.gameObject.SetActive(true);
						// The sprite is loaded from Resources under the name BlockManager gives
						// for the item key's ID.
						icon.GetComponent<Image>().sprite = Resources.Load<Sprite>(Engine.BlockManager[iitem.Key.ID].Name);
					}
					else
					{
						icon.gameObject.SetActive(false);
					}

					despawnObjects.Add(item);
					toolIcons.Add(item);
				}
			};

			// Invoked once before subscribing so the toolbelt is filled immediately.
			inventoryUpdateable.Invoke(null);
			toolBurden.PropertyNotification.OnPropertyChanged += inventoryUpdateable;

			CreateTabButton("Items", panel);
		}

		private void CreateThoughtsTab(GameObject go)
		{
			var panel = GameObject.Instantiate(thoughtsPanelPrefab);
			panel.transform.SetParent(tabHolder, false);
			tabPanels.Add(panel);

			kinInfo = go.GetComponent<KinInfo>();

			var thoughts = new List<GameObject>();

			// Rebuilds only when the changed property is "Thoughts". If any of the objects it
			// needs is null, it returns before touching anything.
			thoughtsUpdateable = pn =>
			{
				if (pn == "Thoughts")
				{
					if (this == null || thoughts == null || despawnObjects == null || kinInfo == null || kinInfo.Thoughts == null)
						return;
					// Old thought objects are destroyed and unregistered, then CreateThought makes
					// and registers a new one for each current thought.
					thoughts.ForEach(d => GameObject.Destroy(d));
					despawnObjects.RemoveRange(thoughts);
					thoughts.Clear();
					if (kinInfo != null)
						foreach (var t in kinInfo.Thoughts)
							thoughts.Add(CreateThought(t, panel.transform));
				}
			};

			kinInfo.PropertyNotification.OnPropertyChanged += thoughtsUpdateable;
			// Subscribed first and then invoked once, so the panel is filled immediately and kept
			// current afterwards.
			thoughtsUpdateable.Invoke("Thoughts");
			
			CreateTabButton("Thoughts", panel);
		}
		
		/// <summary>
		/// Each thought is added to despawnObjects as well as returned, so base cleanup can reach
		/// it and the thoughts closure can unregister it.
		/// </summary>
		private GameObject CreateThought(string text, Transform parent)
		{
			var thought = GameObject.Instantiate(dotPointPrefab);
			thought.FindChild("Value", true).GetComponent<Text>().text = text;
			thought.transform.SetParent(parent, false);
			despawnObjects.Add(thought);
			return thought;
		}
		
		/// <summary>
		/// Uses the thoughts panel prefab as its container. When both parents are set, the Parents
		/// row reads "Parent1Name and Parent2Name"; when neither is set, it is empty. Siblings and
		/// children each get one row per recorded entry.
		/// </summary>
		private void CreateRelationshipsTab(GameObject go)
		{
			var panel = GameObject.Instantiate(thoughtsPanelPrefab);
			panel.transform.SetParent(tabHolder, false);
			tabPanels.Add(panel);

			CreateValueAttribute("Parents", 
				((kinInfo.Parent1 == null) ? string.Empty : kinInfo.Parent1.GetComponent<KinInfo>().FullName + " and ") + 
					((kinInfo.Parent2 == null) ? string.Empty : kinInfo.Parent2.GetComponent<KinInfo>().FullName),
				panel.transform);
			foreach (GameObject sibling in kinInfo.Siblings)
			{
				CreateValueAttribute("Sibling", sibling.GetComponent<KinInfo>().FullName, panel.transform);
			}
			foreach (GameObject child in kinInfo.Children)
			{
				CreateValueAttribute("Child", child.GetComponent<KinInfo>().FullName, panel.transform);
			}
			
			CreateTabButton("Relationships", panel);
		}
		#endregion
	}
}
