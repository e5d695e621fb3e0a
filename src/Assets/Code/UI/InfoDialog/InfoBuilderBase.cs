/*
 * Builds an in-game information dialog from prefabs and keeps it in step with the game while it is
 * open. Build tears down any previous dialog, enables the component and calls the overridable
 * BuildDialog, where a subclass instantiates the dialog and fills it through the protected Create
 * helpers. Each helper instantiates a prefab, parents it and records it in despawnObjects so
 * Destroy can remove it. The live helpers also register a refresh action that Update runs every
 * frame. SetReferences supplies the task bar and model holder transforms that built content is
 * parented to, so it comes before Build.
 */
using Assets.Code.Attributes;
using Assets.Code.Library;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Assets.Code.UI;

namespace Assets.Code.UI.InfoDialog
{
    public class InfoBuilderBase : MonoBehaviour, IBuildable
    {
        [Header("DialogPrefab")]
        [SerializeField]
        protected GameObject dialogPrefab;

        [Header("ControlPrefabs")]
        [SerializeField]
        protected GameObject tabButtonPrefab;
        [SerializeField]
        GameObject buttonPrefab;
        [SerializeField]
        GameObject progressAttributePrefab;
        [SerializeField]
        protected GameObject valueAttributePrefab;
        [SerializeField]
        GameObject editableValueAttributePrefab;
        [SerializeField]
        GameObject descriptionPrefab;
        [SerializeField]
        protected GameObject dotPointPrefab;

        [Header("TabPanelPrefabs")]
        [SerializeField]
        protected GameObject statsPanelPrefab;
        [SerializeField]
        protected GameObject inventoryPanelPrefab;
        
        [Header("Config")]
        [SerializeField]
        protected RenderTexture renderTexture;

        /// <summary>
        /// Set by SetReferences; until then they are null, and SetParent with null puts new objects
        /// at the scene root.
        /// </summary>
        protected Transform taskBarParent;
        protected Transform objectHolder;
        /// <summary>
        /// Root of the built dialog; Update destroys it once it is no longer active in the
        /// hierarchy.
        /// </summary>
        protected GameObject instance;
        protected Transform tabHolder;
        protected Transform tabButtonsHolder;
        /// <summary>
        /// Root of the model copy made by CreateObjectModel, destroyed separately from the dialog
        /// because it lives under objectHolder.
        /// </summary>
        protected GameObject clonedAnimal;

        /// <summary>
        /// Tab pages in creation order; subclasses show tabPanels[0] first.
        /// </summary>
        protected List<GameObject> tabPanels = new List<GameObject>();
        /// <summary>
        /// Rows and buttons made by the helpers, destroyed by Destroy. Tab buttons and pages are
        /// not listed; they sit under the dialog instance and are removed with it.
        /// </summary>
        protected List<GameObject> despawnObjects = new List<GameObject>();
        /// <summary>
        /// Refresh actions from the live helpers, each run once per frame by Update until Destroy
        /// clears the list.
        /// </summary>
        List<Action> attributeUpdateDelegates = new List<Action>();
        
        /// <summary>
        /// True only while the component is enabled, which Build sets and Destroy clears, and its
        /// own GameObject is active.
        /// </summary>
        public bool Visible()
        {
            return enabled && gameObject.activeSelf;
        }

        protected virtual void Start()
        {
            // Keeps Update from running refresh actions before the first Build.
            enabled = false;
        }

        public virtual void Destroy()
        {
            // Binds to Object.Destroy for each entry; Unity carries out the removal at the end of
            // the frame.
            despawnObjects.ForEach(Destroy);
            despawnObjects.Clear();
            tabPanels.Clear();
            Destroy(clonedAnimal);
            Destroy(instance);
            attributeUpdateDelegates.Clear();
            // Unity's equality operator reports a destroyed component as null, so this skips
            // writing enabled on a component that is already gone.
            if (this != null)
            {
                enabled = false;
            }
            // Gives the game controls back, since the editable fields turn them off while the user
            // types.
            if (Controls.Instance != null)
            {
                Controls.Instance.EnableControls();
            }
        }

        public void SetReferences(Transform taskBarParent, Transform objectHolder)
        {
            this.taskBarParent = taskBarParent;
            this.objectHolder = objectHolder;
        }

        public void Build()
        {
            // Clears the previous dialog first; because Destroy disables the component, enabled
            // must be set afterwards or Update would not run the new refresh actions.
            Destroy();
            enabled = true;
            BuildDialog(gameObject);
        }

        /// <summary>
        /// Empty hook that subclasses override to create the dialog.
        /// </summary>
        protected virtual void BuildDialog(GameObject go) {
        }

        protected void CreateButton(string label, Action onClick, Transform parent) {
            GameObject buttonClone = GameObject.Instantiate(buttonPrefab);
            buttonClone.transform.SetParent(parent, false);
            buttonClone.GetComponentInChildren<Text>().text = label;
            buttonClone.GetComponent<Button>().onClick.AddListener(delegate { onClick(); });
            despawnObjects.Add(buttonClone);
        }

        protected void CreateTabButton(string label, GameObject panel) {
            GameObject button = GameObject.Instantiate(tabButtonPrefab);
            button.transform.SetParent(tabButtonsHolder, false);
            button.GetComponentInChildren<Text>().text = label;
            GameObject panelClone = panel;
            // Clicking shows this button's own panel and hides every other page in tabPanels.
            button.GetComponent<Button>().onClick.AddListener(delegate { ShowTabPanel(panelClone); });
        }

        protected void ShowTabPanel(GameObject panel) {
            foreach (GameObject childPanel in tabPanels) {
                // Skips pages Unity reports as destroyed; if panel is not in the list, every page
                // is hidden.
                if (childPanel != null) {
                    childPanel.SetActive(childPanel == panel);
                }
            }
        }

        protected void CreateValueAttribute(string label, string value, Transform parent) {
            GameObject attribute = GameObject.Instantiate(valueAttributePrefab);
            attribute.FindChild("Name", true).GetComponent<Text>().text = label;
            attribute.FindChild("Value", true).GetComponent<Text>().text = value;
            attribute.transform.SetParent(parent, false);
            despawnObjects.Add(attribute);
        }

        protected void CreateEditableValueAttribute(string label, string value, UnityAction<string> setValue, Transform parent) {
            GameObject attribute = GameObject.Instantiate(editableValueAttributePrefab);
            attribute.FindChild("Name", true).GetComponent<Text>().text = label;

            InputField valueText = attribute.FindChild("Value", true).GetComponent<InputField>();
            valueText.text = value;

            // Committing the edit restores game controls and then passes the final text to
            // setValue; keystrokes before that are not forwarded.
            valueText.onEndEdit.AddListener(delegate (string s) {
                Controls.Instance.EnableControls();
                setValue(s);
            });
            // Each change turns the game controls off, keeping them off while the field is being
            // typed in.
            valueText.onValueChanged.AddListener(delegate (string s) {
                Controls.Instance.DisableControls();
            });

            attribute.transform.SetParent(parent, false);
            despawnObjects.Add(attribute);
        }

        protected void CreateLiveProgressAttribute(string label, Func<float> getValue, Transform parent) {
            GameObject attribute = GameObject.Instantiate(progressAttributePrefab);
            attribute.FindChild("Name", true).GetComponent<Text>().text = label;
            Text tValue = attribute.FindChild("Value", true).GetComponent<Text>();
            Slider progressBar = attribute.FindChild("ProgressBar", true).GetComponent<Slider>();
            // Reads getValue twice per run, once for the label and once for the bar. The label
            // treats 1 as 100%, so 0.456 shows as "46%", while the slider gets the raw value.
            Action act = () => {
                // These checks use Unity's destroyed-object test, so the action does nothing for
                // rows already gone while it is still in the list.
                if (tValue != null)
                {
                    tValue.text = string.Format("{0:0%}", getValue());
                }
                if (progressBar != null)
                {
                    progressBar.value = getValue();
                }
            };
            // Runs once now so the row shows a value before the first Update.
            act();
            attributeUpdateDelegates.Add(act);
            attribute.transform.SetParent(parent, false);
            despawnObjects.Add(attribute);
        }

        protected void CreateLiveValueAttribute(string label, Func<string> getValue, Transform parent, int fontSize = 11) {
            GameObject attribute = GameObject.Instantiate(valueAttributePrefab);
            Text vText = attribute.FindChild("Value", true).GetComponent<Text>();
            Text tText = attribute.FindChild("Name", true).GetComponent<Text>();
            tText.text = label;
            // The same size, 11 by default, is applied to both the name and the value text.
            tText.fontSize = fontSize;
            vText.fontSize = fontSize;
            Action act = () => {
                if (vText != null) {
                    vText.text = getValue();
                }
            };
            act();
            attributeUpdateDelegates.Add(act);
            attribute.transform.SetParent(parent, false);
            despawnObjects.Add(attribute);
        }

        protected void CreateDescriptionPanel(string nameText, string descriptionText, Transform parent) {
            GameObject description = GameObject.Instantiate(descriptionPrefab);
            description.FindChild("NameText", true).GetComponent<Text>().text = nameText;
            description.FindChild("DescriptionText", true).GetComponent<Text>().text = descriptionText;
            description.transform.SetParent(parent, false);
            despawnObjects.Add(description);
        }

        protected void CreateObjectModel(GameObject go) {
            // An empty root carries the scale and offset, so the clone beneath it can keep the
            // source's own local position, rotation and scale.
            clonedAnimal = new GameObject("ObjectModelClone");
            clonedAnimal.transform.SetParent(objectHolder, false);
            clonedAnimal.transform.localScale = DetermineScale(go);
            Transform rotationPoint = go.FindRotationPoint();
            GameObject clone = GameObject.Instantiate(rotationPoint.gameObject);
            clone.transform.SetParent(clonedAnimal.transform, false);
            clone.transform.localPosition = rotationPoint.localPosition;
            clone.transform.localRotation = rotationPoint.localRotation;
            clone.transform.localScale = rotationPoint.localScale;
            // The offset comes from the world bounds size of the first collider found, inactive
            // ones included, passed to Multiply with a vector whose only non-zero part is x = 0.5
            // × the root's x scale.
            clonedAnimal.transform.localPosition = go.GetComponentInChildren<Collider>(true).bounds.size.Multiply(Vector3.right * 0.5f * clonedAnimal.transform.localScale.x);
            clonedAnimal.SetLayerRecursively(LayerMask.NameToLayer("ObjectRT"));
        }

        static Vector3 DetermineScale(GameObject go) {
            // Only active BoxColliders are searched here, unlike the collider lookup in
            // CreateObjectModel.
            BoxCollider collider = go.GetComponentInChildren<BoxCollider>();
            if (collider == null) {
                return Vector3.one;
            }
            // Uniform scale that makes the longest box side 1: a size of (2, 4, 1) gives max 4 and
            // a scale of 0.25 on every axis.
            float max = Mathf.Max(collider.size.x, collider.size.y, collider.size.z);
            return new Vector3(1f / max, 1f / max, 1f / max);
        }

        protected virtual void Update() {
            // Refreshes every live row each frame while the component is enabled.
            foreach (Action act in attributeUpdateDelegates) {
                act();
            }
            // A dialog that has been deactivated is destroyed; its list entries remain until
            // Destroy or Build clears them, which is why the refresh actions check for destroyed
            // components.
            if (instance != null && !instance.activeInHierarchy)
            {
                Destroy(instance);
            }
        }
    }
}
