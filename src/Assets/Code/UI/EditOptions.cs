/*
 * Three options-screen behaviours. OptionsController keeps exactly one panel visible and swaps it
 * on request. PopulateDropdownWithResolutions fills a dropdown with the screen resolutions of at
 * least 1280x720 and exposes the width, height and refresh rate of the current choice, which
 * VideoController.SaveSettings reads. PowerIndicator places a tooltip image on the UI canvas and
 * keeps it over its object's screen position while the component is enabled.
 */
using Assets.Code.Library;
using Assets.Code.UI.Crafting;
using Assets.Code.Utility;

using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI
{
    public class OptionsController : MonoBehaviour
    {
        /// <summary>
        /// The panel currently shown. It is shown again on every enable and is replaced by each
        /// Launch call.
        /// </summary>
        [SerializeField]
        private GameObject currentActive;

        private void OnEnable()
        {
            this.currentActive.SetActive(true);
        }

        public void Launch(GameObject go)
        {
            // Hiding comes before showing, so launching the panel that is already current leaves
            // it visible.
            this.currentActive.SetActive(false);
            go.SetActive(true);
            this.currentActive = go;
        }
    }

    public class PopulateDropdownWithResolutions : MonoBehaviour
    {
        private Dropdown dropdown;
        
        /// <summary>
        /// These three lists run parallel to the dropdown options. Each kept resolution adds one
        /// entry to each list in the same pass, so index i in every list describes option i.
        /// </summary>
        private readonly System.Collections.Generic.List<int> widths = new System.Collections.Generic.List<int>();
        private readonly System.Collections.Generic.List<int> heights = new System.Collections.Generic.List<int>();
        private readonly System.Collections.Generic.List<int> hzs = new System.Collections.Generic.List<int>();

        public int SelectedWidth { get; private set; }
        public int SelectedHeight { get; private set; }
        public int SelectedHz { get; private set; }

        private void Start()
        {
            this.dropdown = this.GetComponent<Dropdown>();
            this.dropdown.options.Clear();
            int id = 0;
            int selected = 0;
            string defaultText = string.Empty;
            foreach (var res in Screen.resolutions)
            {
                // Skipped resolutions get neither an option nor list entries. Because id counts
                // only kept entries, it stays aligned with the option indices.
                if (res.width < 1280 || res.height < 720)
                {
                    continue;
                }
                this.dropdown.options.Add(new Dropdown.OptionData(res.ToString()));
                this.widths.Add(res.width);
                this.heights.Add(res.height);
                this.hzs.Add(res.refreshRate);
                // Pre-selection needs width, height and refresh rate to all match. If several
                // entries match, the last one wins. If none match, selected stays 0 and the label
                // shows the current resolution rather than option 0's text.
                if (res.width == Screen.width && res.height == Screen.height)
                {
                    if (res.refreshRate == Screen.currentResolution.refreshRate)
                    {
                        selected = id;
                        defaultText = res.ToString();
                    }
                }
                id += 1;
            }
            this.dropdown.value = selected;
            if (string.IsNullOrEmpty(defaultText))
            {
                defaultText = Screen.currentResolution.ToString();
            }
            this.dropdown.transform.FindChild("Label").GetComponent<Text>().text = defaultText;
            this.dropdown.onValueChanged.AddListener(
                v =>
                    {
                        this.SelectedWidth = this.widths[v];
                        this.SelectedHeight = this.heights[v];
                        this.SelectedHz = this.hzs[v];
                    });
            // The Selected values start from the current screen, so saving without touching the
            // dropdown keeps the present mode.
            this.SelectedWidth = Screen.width;
            this.SelectedHeight = Screen.height;
            this.SelectedHz = Screen.currentResolution.refreshRate;
        }
    }

    public class PowerIndicator : MonoBehaviour
    {
        [Tooltip("Message that is displayed as a tooltip when this object is NOT receiving energy")]
        [SerializeField]
        private string message = "Not receiving energy! Make sure you have it within range of a power source";
        [SerializeField]
        private GameObject imagePrefab;
        private GameObject instance;

        /// <summary>
        /// A fresh instance is created on each enable and destroyed on disable. Setting it as the
        /// first sibling draws it behind the canvas's other children.
        /// </summary>
        private void OnEnable()
        {
            this.instance = Instantiate(this.imagePrefab);
            this.instance.transform.SetParent(Engine.Canvas.transform, false);
            this.instance.transform.SetAsFirstSibling();
            var component = this.instance.GetComponentInChildren<TooltipTrigger>();
            component.ToolTipText = message;
        }

        private void OnDisable()
        {
            Destroy(this.instance);
        }

        private void LateUpdate()
        {
            if (this.instance != null)
            {
                // The object's position plus the HalfVector3 offset is projected to the screen. A
                // negative z means the point is behind the camera, so the image is hidden.
                this.instance.transform.position = Controls.Instance.CurrentCamera.WorldToScreenPoint(this.transform.position + HelperMethods.HalfVector3);
                this.instance.SetActive(this.instance.transform.position.z >= 0);
            }
            else
            {
                // If the instance has been destroyed elsewhere, this object deactivates itself,
                // and that deactivation runs OnDisable.
                this.gameObject.SetActive(false);
            }
        }
    }
}
