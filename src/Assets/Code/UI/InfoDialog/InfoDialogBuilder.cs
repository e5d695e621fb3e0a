/*
 * Shows a tabbed information dialog for an object tagged "Kin", built the same way as
 * InfoBuilderBase but without deriving from it. Build ignores a repeat call for the object already
 * shown. For any other object it tears down the old dialog and, for Kin objects only, builds the
 * dialog, a model copy under objectHolder and four tab pages in a fixed order. Every value is read
 * once at build time, so the pages show a snapshot rather than live data. Destroy, also wired to
 * the dialog's quit button, removes the tracked rows, model copy and dialog.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Assets.Code.Attributes;
using Assets.Code.Library;
using Assets.Code.Utility;
using System;
using Assets.Code.Commands.Skills;
using Assets.Code.UI.InfoDialog;
using CommandType = Assets.Code.Commands.Skills.CommandType;


namespace Assets.Code.UI.InfoDialog
{
    public class InfoDialogBuilder : MonoBehaviour
    {
        [Header("DialogPrefab")]
        [SerializeField]
        GameObject infoDialogPrefab;

        [Header("TabPrefabs")]
        [SerializeField]
        GameObject attributePanelPrefab;
        [SerializeField]
        GameObject kinInventoryPanelPrefab;
        [SerializeField]
        GameObject thoughtsPanelPrefab;

        [Header("ControlPrefabs")]
        [SerializeField]
        GameObject tabButtonPrefab;
        [SerializeField]
        GameObject progressAttributePrefab;
        [SerializeField]
        GameObject toolBeltIconPrefab;
        [SerializeField]
        GameObject inventoryIconPrefab;
        [SerializeField]
        GameObject valueAttributePrefab;
        [SerializeField]
        GameObject dotPointPrefab;

        [Header("Config")]
        [SerializeField]
        Transform objectHolder;
        [SerializeField]
        RenderTexture renderTexture;

        GameObject instance;
        Transform tabHolder;
        Transform tabButtonsHolder;
        /// <summary>
        /// Object the open dialog describes; null after Destroy, which lets Build reopen the same
        /// object.
        /// </summary>
        GameObject currentObject;
        GameObject objectModel;

        /// <summary>
        /// Tab pages in creation order; index 0, the Stats page, is shown first.
        /// </summary>
        List<GameObject> tabPanels = new List<GameObject>();
        /// <summary>
        /// Attribute rows and thought entries removed by Destroy; pages and tab buttons are removed
        /// with the dialog instance.
        /// </summary>
        List<GameObject> despawnObjects = new List<GameObject>();

        public void Build(GameObject go) {
            // Calling Build with the object already shown does nothing, so the open tab stays as
            // it is.
            if (currentObject == null || currentObject != go) {
                Destroy();

                currentObject = go;
                // A non-Kin object still closes the old dialog and becomes currentObject, but no
                // new dialog is built.
                if (go.tag.Equals("Kin")) {
                    BuildKinDialog(go);
                }
            }
        }

        public void Destroy() {
            currentObject = null;
            // Object.Destroy is bound for each entry because the list needs a one-argument method;
            // removal happens at the end of the frame.
            despawnObjects.ForEach(Destroy);
            despawnObjects.Clear();
            tabPanels.Clear();
            Destroy(objectModel);
            Destroy(instance);
        }

        void BuildKinDialog(GameObject go) {
            instance = GameObject.Instantiate(infoDialogPrefab);
            // Without the worldPositionStays argument Unity keeps the dialog's world position
            // under this transform.
            instance.transform.SetParent(transform);
            // Calls this class's Destroy, which also resets currentObject so the same Kin can be
            // opened again.
            instance.FindChild("QuitButton", true).GetComponent<Button>().onClick.AddListener(delegate { Destroy(); });
            instance.FindChild("RawImage", true).GetComponent<RawImage>().texture = renderTexture;
            // Both holders must be found before the tabs are created, since pages and buttons are
            // parented to them.
            tabHolder = instance.FindChild("TabHolder", true);
            tabButtonsHolder = instance.FindChild("TabButtons", true);
            SetDialogName(go);
            CreateKinModel(go);
            // The call order fixes the button order and the list index, so Stats, created first,
            // is the page shown below.
            CreateStatsTab(go);
            CreateSkillsTab(go);
            CreateHealthTab(go);
            CreateThoughtsTab(go);
            ShowTabPanel(tabPanels[0]);
        }

        void SetDialogName(GameObject go) {
            instance.FindChild("HeaderPanel", true).FindChild("Text").GetComponent<Text>().text = go.GetComponent<KinInfo>().FullName;
        }

        void CreateKinModel(GameObject go) {
            objectModel = HelperMethods.CloneKin(go);
            objectModel.SetLayerRecursively(LayerMask.NameToLayer("ObjectRT"));
            objectModel.transform.SetParent(objectHolder, false);
            objectModel.transform.localPosition = Vector3.zero;
            Engine.ConvertToDummyObject(objectModel, new Type[] { typeof(Animator), typeof(ActionsTaken) });
        }

        void CreateStatsTab(GameObject go) {
            GameObject page = GameObject.Instantiate(attributePanelPrefab);
            page.transform.SetParent(tabHolder, false);
            tabPanels.Add(page);
            KinInfo info = go.GetComponent<KinInfo>();
            ActionsTaken ai = go.GetComponent<ActionsTaken>();
            CreateValueAttribute("Gender", info.Gender.ToString(), page.transform);
            // Age is rounded to a whole number, so 23.6 shows as "24".
            CreateValueAttribute("Age", string.Format("{0:0}", info.Age), page.transform);
            // With no partner the row reads "Single"; otherwise it names the partner by its
            // KinInfo full name.
            CreateValueAttribute("Relationship", (info.Partner == null) ? "Single" : "In love with " + info.Partner.GetComponent<KinInfo>().FullName, page.transform);
            CreateValueAttribute("Current Action", ai.CurrentAction, page.transform);
            CreateTabButton("Stats", page);
        }

        void CreateHealthTab(GameObject go) {
            GameObject page = GameObject.Instantiate(attributePanelPrefab);
            page.transform.SetParent(tabHolder, false);
            tabPanels.Add(page);
            Health health = go.GetComponent<Health>();
            CreateValueAttribute("Status", health.Status.ToString(), page.transform);
            CreateProgressAttribute("Fatigue", health.Fatigue, page.transform);
            CreateProgressAttribute("Hunger", health.Hunger, page.transform);
            // Hydration is a fixed 1, shown as a full bar reading "100%".
            CreateProgressAttribute("Hydration", 1f, page.transform);
            CreateTabButton("Health", page);
        }

        void CreateSkillsTab(GameObject go) {
            GameObject page = GameObject.Instantiate(attributePanelPrefab);
            page.transform.SetParent(tabHolder, false);
            tabPanels.Add(page);
            AssignedSkills skills = go.GetComponent<AssignedSkills>();
            // One progress row per skill, in list order; a RatingPct of 0.75 shows as "75%".
            foreach(Skill skill in skills.Skills) {
                CreateProgressAttribute(skill.SkillName.ToString(), skill.RatingPct, page.transform);
            }
            CreateTabButton("Skills", page);
        }

        void CreateThoughtsTab(GameObject go) {
            GameObject page = GameObject.Instantiate(attributePanelPrefab);
            page.transform.SetParent(tabHolder, false);
            tabPanels.Add(page);
            KinInfo info = go.GetComponent<KinInfo>();
            // An empty thought list leaves the page empty, but its tab button is still created.
            foreach(string thought in info.Thoughts) {
                CreateThought(thought, page.transform);
            }
            CreateTabButton("Thoughts", page);
        }

        void CreateThought(string text, Transform parent) {
            GameObject description = GameObject.Instantiate(dotPointPrefab);
            description.FindChild("Value", true).GetComponent<Text>().text = text;
            description.transform.SetParent(parent, false);
            despawnObjects.Add(description);
        }

        void CreateTabButton(string label, GameObject panel) {
            GameObject button = GameObject.Instantiate(tabButtonPrefab);
            button.transform.SetParent(tabButtonsHolder, false);
            button.GetComponentInChildren<Text>().text = label;
            GameObject panelClone = panel;
            button.GetComponent<Button>().onClick.AddListener(delegate { ShowTabPanel(panelClone); });
        }

        void ShowTabPanel(GameObject panel) {
            foreach (GameObject childPanel in tabPanels) {
                // Only the given page stays active; the list holds pages from the current build
                // alone, because Destroy clears it.
                childPanel.SetActive(childPanel == panel);
            }
        }

        void CreateValueAttribute(string label, string value, Transform parent) {
            GameObject attribute = GameObject.Instantiate(valueAttributePrefab);
            attribute.FindChild("Name", true).GetComponent<Text>().text = label;
            attribute.FindChild("Value", true).GetComponent<Text>().text = value;
            attribute.transform.SetParent(parent, false);
            despawnObjects.Add(attribute);
        }

        void CreateProgressAttribute(string label, float value, Transform parent) {
            GameObject attribute = GameObject.Instantiate(progressAttributePrefab);
            attribute.FindChild("Name", true).GetComponent<Text>().text = label;
            // The text and slider are set once from the same value and are not refreshed
            // afterwards.
            attribute.FindChild("Value", true).GetComponent<Text>().text = string.Format("{0:0%}", value);
            attribute.FindChild("ProgressBar", true).GetComponent<Slider>().value = value;
            attribute.transform.SetParent(parent, false);
            despawnObjects.Add(attribute);
        }
    }
}
