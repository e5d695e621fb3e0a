/*
 * Shows a research dialog with one button per research category and a detail panel listing each
 * item in the selected category with its research percentage. While the dialog exists, game
 * controls are disabled and the dialog listens for research progress, rebuilding its category
 * buttons whenever research is performed. Clicking a category only selects it and refreshes the
 * colours and details. The OK button makes the selection the active research if that category is
 * not complete. OK, Close and Cancel all destroy the dialog, which runs OnDisable to turn controls
 * back on and drop the subscription.
 */
using System.Linq;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Utility;
using UnityEngine;
using UnityEngine.UI;

public class ResearchDialog : MonoBehaviour
{
    [SerializeField] private GameObject _researchCategoryPrefab;
    [SerializeField] private Button _okButton, _closeButton, _cancelButton;
    [SerializeField] private Transform _childParent;
    [SerializeField] private Text _activeResearchText;

    private const string PROGRESS_TEXT = "ProgressText";
    private const string ITEM_ICON = "ItemIcon";
    private const string ITEM_NAME = "ItemName";

    [SerializeField] private Transform _iconParent;
    [SerializeField] private GameObject _iconPrefab;

    private string _selectedCategory;

    private void Awake()
    {
        Assets.Code.UI.Controls.Instance.DisableControls();
        ResearchTree.Instance.OnResearchPerformed += OnResearchPerformed;
    }

    private void OnDisable()
    {
        // Singletons are null-checked because they may already be gone when the dialog is torn
        // down along with the scene.
        if (Assets.Code.UI.Controls.Instance != null)
        {
            Assets.Code.UI.Controls.Instance.EnableControls();
        }

        if (ResearchTree.Instance != null)
        {
            ResearchTree.Instance.OnResearchPerformed -= OnResearchPerformed;
        }
    }

    void Start()
    {
        CreateCategoryIcons();

        _okButton.onClick.AddListener(() =>
        {
            // A completed category can be browsed but never set active; OK then just closes the
            // dialog without changing the active research.
            if (!string.IsNullOrEmpty(_selectedCategory) && !ResearchTree.Instance.IsResearchComplete(ResearchTree.GetCategory(_selectedCategory)))
            {
                ResearchTree.Instance.SetActiveCategory(_selectedCategory);
            }
            Destroy(gameObject);
        });

        _closeButton.onClick.AddListener(() => Destroy(gameObject));
        _cancelButton.onClick.AddListener(() => Destroy(gameObject));

        _activeResearchText.text = "Selected Research: " + ResearchTree.Instance.ActiveCategory.ToString();

        ActivateCategory(ResearchTree.Instance.ActiveCategory.ToString());
    }

    /// <summary>
    /// Also runs after each research step, so the selection falls back to the active category
    /// whenever the buttons are rebuilt.
    /// </summary>
    private void CreateCategoryIcons()
    {
        _childParent.gameObject.DestroyChildren();
        var researchList = ResearchTree.Instance.GetAllResearchStatus();

        foreach (var kvp in researchList)
        {
            var panel = Instantiate(_researchCategoryPrefab);
            panel.transform.SetParent(_childParent, false);
            ConfigCategoryIcon(panel, kvp.Key, kvp.Value);
            var button = panel.GetComponent<Button>();
            var category = kvp.Key;
            button.onClick.RemoveAllListeners();
            
            // Completed categories are drawn green from the start; both branches register the same
            // selection listener.
            if (ResearchTree.Instance.IsResearchComplete(ResearchTree.GetCategory(kvp.Key)))
            {
                button.SetNormalColor(FlatColours.Eucalyptus);
                button.onClick.AddListener(() => ActivateCategory(category));
            }
            else
            {
                button.onClick.AddListener(() => ActivateCategory(category));
            }
            // ActivateCategory identifies buttons by GameObject name, so the panel must be named
            // exactly after its category.
            panel.name = category;
        }

        ActivateCategory(ResearchTree.Instance.ActiveCategory.ToString());
    }

    private static void ConfigCategoryIcon(GameObject panel, string category, float pct)
    {
        // Only an exact 1.0 counts as complete; 0.999 shows the bar nearly full but no
        // "[Complete]" tag.
        panel.FindChild("Text", true).GetComponent<Text>().text = category + (pct == 1.0f ? "\n[Complete]" : string.Empty);
        panel.FindChild("ProgressBar", true).GetComponent<Slider>().value = pct;
    }

    private void ActivateCategory(string category)
    {
        _selectedCategory = category;

        // The true argument includes inactive buttons, and every Button under the parent is
        // recoloured by its GameObject name.
        var toolButtons = _childParent.GetComponentsInChildren<Button>(true);
        toolButtons.ForEach(b =>
        {
            // Completion wins over selection: a selected completed category stays green, the
            // selected incomplete one is saffron, others are Madison.
            var color = ResearchTree.Instance.IsResearchComplete(ResearchTree.GetCategory(b.gameObject.name))
                        ? FlatColours.Eucalyptus
                        : b.gameObject.name == category
                            ? FlatColours.Saffron
                            : FlatColours.Madison;
            b.SetNormalColor(color);
            b.SetPressedColor(color);
        });

        PopulateDetailPanel(ResearchTree.GetCategory(category));
    }

    private void OnResearchPerformed()
    {
        CreateCategoryIcons();
    }

    private void PopulateDetailPanel(ResearchCategory category)
    {
        _iconParent.gameObject.DestroyChildren();
        if (category == ResearchCategory.None)
        {
            return;
        }

        // Items are listed from most to least researched.
        var report = ResearchTree.Instance.GetResearchReport(category).OrderByDescending(c => c.Value);

        foreach (var kvp in report)
        {
            var itemName = kvp.Key;
            var pctResearched = kvp.Value;

            CreateItemIcon(itemName, pctResearched);
        }
    }

    private void CreateItemIcon(string itemName, float pctResearched)
    {
        var icon = Instantiate(_iconPrefab);
        // Percent format scales the fraction, e.g. 0.456 shows "46%"; only exactly 1.0 shows
        // "COMPLETE".
        icon.FindChild(PROGRESS_TEXT, true).GetComponent<Text>().text = pctResearched == 1.0f ? "COMPLETE" : string.Format("{0:0%}", pctResearched);
        icon.FindChild(ITEM_NAME, true).GetComponent<Text>().text = Engine.BlockManager.GetDefinition(itemName, false).FriendlyName;
        // The icon sprite is loaded from Resources by the item's internal name, not by its
        // friendly name.
        icon.FindChild(ITEM_ICON, true).GetComponent<Image>().sprite = Resources.Load<Sprite>(itemName);
        icon.transform.SetParent(_iconParent, false);
    }
}
