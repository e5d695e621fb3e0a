/*
 * Builds an inventory dialog with a single Info tab on top of InfoBuilderBase. BuildDialog places
 * the dialog under the task bar and uses the dialog root itself as the page holder. It then adds
 * the model copy and the Info page before showing that page.
 */
using Assets.Code.Attributes;
using Assets.Code.Library;
using Assets.Code.Objects;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI.InfoDialog
{
    class InventoryInfoBuilder : InfoBuilderBase
    {
        protected override void BuildDialog(GameObject go) {
            instance = Instantiate(dialogPrefab);
            instance.transform.SetParent(taskBarParent, false);
            instance.FindChild("RawImage", true).GetComponent<RawImage>().texture = renderTexture;
            tabHolder = instance.transform;
            tabButtonsHolder = instance.FindChild("ButtonsPanel", true);
            
            CreateObjectModel(go);
            CreateInfoTab(go);
            ShowTabPanel(tabPanels[0]);
            base.BuildDialog(go);
        }

        void CreateInfoTab(GameObject go) {
            GameObject page = Instantiate(statsPanelPrefab);
            page.transform.SetParent(tabHolder, false);
            tabPanels.Add(page);
            ObjectDetails details = go.GetComponent<ObjectDetails>();
            Burden burden = go.GetComponent<Burden>();
            InventoryController ic = go.GetComponent<InventoryController>();
            CreateValueAttribute("Name", details.FriendlyName, page.transform);
            CreateValueAttribute("Description", details.Description, page.transform);
            // Labelled by the collection type, this row is recomputed every frame by the base
            // Update as the sum of each inventory entry's Value; values 3 and 5 show "8".
            CreateLiveValueAttribute(ic.CollectionType.ToString(), delegate () {
                return burden.Inventory.Sum(i => i.Value).ToString();
            }, page.transform);
            CreateTabButton("Info", page);
        }
    }
}
