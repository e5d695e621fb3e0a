/*
 * Builds the information dialog for a placed object. It instantiates the dialog prefab under the
 * task bar and points its preview image at the render texture. It then adds the object model and
 * an Info tab, shows the first tab if one exists, and finishes with the base builder. The Info tab
 * lists plant details only for the five plant object types; other types get an empty stats panel
 * with its tab button.
 */
using System;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Plants;
using UnityEngine;
using UnityEngine.UI;
using Assets.Code.Utility;

namespace Assets.Code.UI.InfoDialog
{
    public class ObjectInfoBuilder : InfoBuilderBase
    {
        protected override void BuildDialog(GameObject go)
        {
            instance = UnityEngine.Object.Instantiate(dialogPrefab);
            instance.transform.SetParent(taskBarParent, false);
            instance.FindChild("RawImage", true).GetComponent<RawImage>().texture = renderTexture; //find the menu image

            // tabHolder must be set before CreateInfoTab runs, because the stats panel is parented
            // to it.
            tabHolder = instance.transform;
            tabButtonsHolder = instance.FindChild("ButtonsPanel", true);

            CreateObjectModel(go);
            CreateInfoTab(go);

            // Guarded because CreateInfoTab returns without adding a panel when the object has no
            // ObjectDetails.
            if (tabPanels.Count > 0)
                ShowTabPanel(tabPanels[0]);

            base.BuildDialog(go);
        }

        private void CreateInfoTab(GameObject go)
        {
            ObjectDetails detail = go.GetComponent<ObjectDetails>();
            if (detail == null)
            {
                Debug.Log("Cant build objectInfo for -> " + go.name);
                return;
            }
            GameObject p = UnityEngine.Object.Instantiate(statsPanelPrefab);
            p.transform.SetParent(tabHolder, false);
            tabPanels.Add(p);

            //handle growth info
            string type = detail.ObjectType;
            switch (type)
            {
                case "Tree":
                case "FruitTree":
                case "Vegetable":
                case "Flower":
                case "Shrub":
                    // The Plant is searched for on this object and its parents, so a plant part
                    // that carries ObjectDetails still finds its owner. If none is found, only the
                    // tab button is created.
                    Plant plant = go.GetComponentInParent<Plant>();
                    if (plant != null)
                    {
                        CreateValueAttribute("Name", plant.PlantName, p.transform);
                        // Growth, growth rate and health are passed as lambdas, so the values are
                        // read each time the delegate runs rather than fixed when the dialog is
                        // built.
                        CreateLiveProgressAttribute("Growth", () => plant.GrowthPct, p.transform);
                        CreateLiveValueAttribute("Growth Rate", () => plant.GrowthRate.ToString(), p.transform);
                        CreateLiveProgressAttribute("Health", () => plant.ComputeHealth(), p.transform);
                        // The yield row needs both a yield and a block name; its label comes from
                        // that block's friendly name plus the quantity, e.g. "(x3)".
                        if (plant.FoodYield != null && !string.IsNullOrEmpty(plant.FoodYield.blockName))
                        {
                            CreateValueAttribute("Yield", $"{Engine.BlockManager.GetDefinition(plant.FoodYield.blockName, false).FriendlyName} (x{plant.FoodYield.qty})", p.transform);
                        }
                    }
                    break;
            }

            CreateTabButton("Info", p);
        }
    }
}
