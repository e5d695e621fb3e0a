/*
 * Builds the info dialog for a cot by creating the dialog prefab under the task bar, showing the
 * render texture and object model, then filling a stats panel with the cot's name, a live status
 * line and its parents. The name and status read the cot's baby data through the stored
 * CotController, so that field must be set before either helper runs. Base-class building runs
 * last.
 */
using Assets.Code.Attributes;
using Assets.Code.Library;
using Assets.Code.Objects;
using Code.Relationships;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI.InfoDialog
{
    /// <summary>
    /// Structure Info Dialog specifically for a cot.
    /// </summary>
    public class CotInfoBuilder : InfoBuilderBase
    {
        private CotController cotController;

        protected override void BuildDialog(GameObject go)
        {
            // The controller is looked up only while the field is null; later builds keep the
            // stored one.
            if (cotController == null)
            {
                cotController = go.GetComponent<CotController>();
            }

            instance = Instantiate(this.dialogPrefab);
            instance.transform.SetParent(this.taskBarParent, false);
            instance.FindChild("RawImage").GetComponent<RawImage>().texture = this.renderTexture;
            this.tabHolder = this.instance.transform;
            this.tabButtonsHolder = this.instance.FindChild("ButtonsPanel");

            CreateObjectModel(go);

            GameObject statsPanel = Instantiate(this.statsPanelPrefab);
            statsPanel.transform.SetParent(tabHolder, false);

            ObjectDetails objectDetails = go.GetComponent<ObjectDetails>();
            this.CreateValueAttribute("Name", this.GetObjectName(objectDetails), statsPanel.transform);
            // Status is passed as a method rather than a string, so the shown text can follow the
            // baby's age as it changes.
            this.CreateLiveValueAttribute("Status", this.GetCotStatus, statsPanel.transform, 11);

            // Parent1 null gives "None", even if Parent2 is set; both set gives "A & B"; only
            // Parent1 gives its name alone.
            string parentsText = cotController.Parent1 == null
                ? "None"
                : cotController.Parent1.GetComponent<KinInfo>().FullName +
                  (cotController.Parent2 == null ? string.Empty : " & " + cotController.Parent2.GetComponent<KinInfo>().FullName);
            this.CreateValueAttribute("Parents", parentsText, statsPanel.transform);

            base.BuildDialog(go);
        }

        /// <summary>
        /// Returns the baby's name when the cot is occupied, otherwise the object's friendly name.
        /// </summary>
        private string GetObjectName(ObjectDetails od)
        {
            if (cotController.HasBabby)
            {
                return cotController.BabbyName;
            }
            else
            {
                return od.FriendlyName;
            }
        }

        private string GetCotStatus()
        {
            if (cotController.HasBabby)
            {
                // Ages up to 12 months stay in months: 12 gives "Baby (12 months old)", while 14
                // gives FloorToInt(14/12f)=1 and 14%12=2, so "Baby (1 year 2 months old)".
                if (cotController.BabbyAgeMonths <= 12)
                {
                    return string.Format("Baby ({0} months old)", cotController.BabbyAgeMonths);
                }
                else
                {
                    return string.Format("Baby ({0:0} year {1:0} months old)", 
                        Mathf.FloorToInt(cotController.BabbyAgeMonths / 12f), 
                        cotController.BabbyAgeMonths % 12);
                }
            }
            else
            {
                return "Empty";
            }
        }
    }
}
