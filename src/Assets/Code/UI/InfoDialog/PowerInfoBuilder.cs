/*
 * Builds the information dialog for energy objects. The Info tab shows transfer, generation or
 * storage figures, depending on which energy components the inspected object has. A Fuel tab
 * appears when a producer has fuel, and a Control tab lets the producer be started and stopped.
 * The producer for these two tabs is taken from this builder's own GameObject, while the Info tab
 * reads the inspected object. The first tab is shown, and the energy range display is switched on
 * while the dialog exists and off again in Destroy.
 */
using System.Linq;
using Assets.Code.Commands;
using Assets.Code.Energy;
using Assets.Code.Utility;
using Assets.Code.Library;
using Assets.Code.Objects;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI.InfoDialog
{
    public class PowerInfoBuilder : InfoBuilderBase
    {
        private const string RUNNING_TEXT = "Running";
        private const string STOPPED_TEXT = "Stopped";

        protected override void BuildDialog(GameObject go)
        {
            instance = UnityEngine.Object.Instantiate(dialogPrefab);
            instance.transform.SetParent(taskBarParent, false);
            instance.FindChild("RawImage", true).GetComponent<RawImage>().texture = renderTexture; //find the menu image

            tabHolder = instance.transform;
            tabButtonsHolder = instance.FindChild("ButtonsPanel", true);

            CreateObjectModel(go);
            CreateInfoTab(go);

            // CreateInfoTab always adds a panel first, so tabPanels[0] below is the Info tab.
            EnergyProducer ep = this.GetComponent<EnergyProducer>();
            // The Fuel tab needs a producer whose Fuel requirement has a positive quantity; a
            // producer without fuel still gets the Control tab.
            if (ep != null && ep.Fuel.Quantity > 0)
            {
                CreateFuelTab();
            }
            if (ep != null)
            {
                CreateControlTab(go, ep);
            }

            ShowTabPanel(tabPanels[0]);

            EnergyStorage.ToggleDisplayEnergyRange(true); //just incase we are showing building attachments (tanks)

            base.BuildDialog(go);
        }

        public override void Destroy()
        {
            base.Destroy();
            // Switched off after the base teardown, undoing the call made while building.
            EnergyStorage.ToggleDisplayEnergyRange(false);
        }

        private void CreateFuelTab()
        {
            EnergyProducer ep = this.GetComponent<EnergyProducer>();
            GameObject panel = UnityEngine.Object.Instantiate(statsPanelPrefab);
            panel.transform.SetParent(tabHolder, false);
            tabPanels.Add(panel);

            CreateValueAttribute("Name", RecipeHelper.GetRecipeFriendlyName(ep.Fuel), panel.transform);
            // Sums the quantities of all global inventory items that match the fuel requirement
            // and recomputes this each time the delegate is read; for example, stacks of 3 and 5
            // show "8".
            CreateLiveValueAttribute("Stored", () =>
            {
                Item[] resources = Engine.GlobalInventory.PeekItems(ep.Fuel);
                return resources.Sum(i => i.Quantity).ToString();
            }, panel.transform);
            CreateLiveValueAttribute("Available", () => GetAvailable(ep.Fuel), panel.transform);

            CreateTabButton("Fuel", panel);
        }

        private string GetAvailable(ResourceRequirement fuel)
        {
            var resources = Engine.GlobalInventory.PeekItems(fuel);
            return resources.Sum(i => i.Quantity).ToString();
        }
        
        private void CreateControlTab(GameObject go, EnergyProducer energyProducer)
        {
            GameObject panel = UnityEngine.Object.Instantiate(statsPanelPrefab);
            panel.transform.SetParent(tabHolder, false);
            tabPanels.Add(panel);

            // The row label is always the running text, and its value reads Running or Stopped
            // from the producer's current state.
            CreateLiveValueAttribute(RUNNING_TEXT, () => energyProducer.Operational ? RUNNING_TEXT : STOPPED_TEXT , panel.transform);
            // The button flips Operational, and the status row picks up the new state the next
            // time it is read.
            CreateButton("Stop/Start", () => energyProducer.Operational = !energyProducer.Operational, panel.transform);

            CreateTabButton("Control", panel);
        }

        private void CreateInfoTab(GameObject go)
        {
            ObjectDetails detail = go.GetComponent<ObjectDetails>();
            EnergyStorage storage = go.GetComponent<EnergyStorage>();
            EnergyProducer producer = go.GetComponent<EnergyProducer>();
            EnergyConsumer consumer = go.GetComponent<EnergyConsumer>();

            CreateDescriptionPanel(detail.FriendlyName, detail.Description, tabHolder);
            GameObject p = UnityEngine.Object.Instantiate(statsPanelPrefab);
            p.transform.SetParent(tabHolder, false);
            tabPanels.Add(p);
            // Non-producers show energy received. The sent figure appears only when the object is
            // neither producer nor consumer, and stored energy only for non-consumers. These rows
            // read storage, so they rely on the object carrying an EnergyStorage.
            if (producer == null)
            {
                CreateLiveValueAttribute("Receiving (pU/Sec)", () => $"{storage.EnergyReceivedLastSecond:0.0}", p.transform);
                if (consumer == null) CreateLiveValueAttribute("Sending (pU/Sec)", () => $"{storage.EnergySentLastSecond:0.0}", p.transform);
            }
            else
            {
                // Generation is the base rate times the rate multiplier, zeroed when stopped; e.g.
                // 10 × 0.5 shows 5.0 while running and 0.0 when stopped.
                CreateLiveValueAttribute("Energy Generation (pU/Sec)", () => $"{producer.GenerateEPS*producer.GenerationRate*(producer.Operational?1:0):0.0}", p.transform);
            }
            if (consumer == null) CreateLiveValueAttribute("Energy Stored", () => $"{storage.StoredEnergy:0.0}/{storage.TotalCapacity:0}", p.transform);

            CreateTabButton("Info", p);
        }

    }
}
