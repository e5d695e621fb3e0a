/*
 * Builds the info dialog for a bed: a preview model and one panel showing the bed's name and a
 * dropdown of every kin, used to choose who owns it. Index 0 is "None" and each later index lines
 * up with the kin list, so a selection first takes the bed from whoever owns it and then, unless
 * "None" was picked, gives it to the named kin. The kin list is captured once, when the dialog is
 * built.
 */
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Library;
using Assets.Code.Objects;
using static Assets.Code.Utility.Engine;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Assets.Code.UI.InfoDialog
{
    internal class BedInfoBuilder : InfoBuilderBase
    {
        [SerializeField]
        [Header("BedConfig")]
        private GameObject dropdownAttribute;

        protected override void BuildDialog(GameObject go)
        {
            instance = Instantiate(dialogPrefab);
            instance.transform.SetParent(taskBarParent, false);
            instance.FindChild("RawImage").GetComponent<RawImage>().texture = renderTexture;
            tabHolder = instance.transform;
            tabButtonsHolder = instance.FindChild("ButtonsPanel");

            CreateObjectModel(go);

            // This single panel is not added to tabPanels and gets no tab button.
            var panel = Instantiate(statsPanelPrefab);
            panel.transform.SetParent(tabHolder, false);

            var objectDetails = go.GetComponent<ObjectDetails>();
            CreateValueAttribute("Name", objectDetails.FriendlyName, panel.transform);
            // Empty value row; the dropdown below supplies the actual owner.
            CreateValueAttribute("Assigned To", string.Empty, panel.transform);

            // FirstOrDefault yields null when no kin owns this bed, which shows as "None".
            var assignedKin = KinInfo.AllKin.FirstOrDefault(k => k.GetComponent<KinInfo>().OwnedBed == go);

            var kinNames = new[] {"None"}.Concat(KinInfo.AllKin.Select(k => k.GetComponent<KinInfo>().FullName))
                .ToArray();
            var allKin = KinInfo.AllKin.Select(k => k.GetComponent<KinInfo>()).ToArray();
            var kinName = assignedKin != null ? assignedKin.GetComponent<KinInfo>().FullName : "None";

            // Names are offset by one from allKin because of the leading "None" entry.
            var dropdown = CreateDropdownAttribute(kinName, panel.transform, kinNames);
            dropdown.value = kinNames.IndexOf(kinName);

            dropdown.onValueChanged.RemoveAllListeners();
            dropdown.onValueChanged.AddListener(i =>
            {
                // Clearing every current owner first means the bed never ends up with two owners.
                allKin.ForEach(a =>
                {
                    if (a.OwnedBed == go)
                        a.RemoveBed();
                });
                if (i != 0)
                {
                    // The match is by FullName, so if two kin share a name the first of them in
                    // the list receives the bed.
                    var kin = allKin.First(k => k.GetComponent<KinInfo>().FullName == kinNames[i]);
                    kin.SetBed(go);
                }
            });

            base.BuildDialog(go);
        }

        private Dropdown CreateDropdownAttribute(string defaultText, Transform parent, string[] values)
        {
            var dropdown = Instantiate(dropdownAttribute);
            dropdown.FindChild("Label").GetComponent<Text>().text = defaultText;
            var dropdownSelector = dropdown.GetComponent<Dropdown>();
            dropdownSelector.options.Clear();
            for (int index = 0; index < values.Length; index++)
            {
                var value = values[index];
                dropdownSelector.options.Add(new Dropdown.OptionData(value));
            }
            dropdown.transform.SetParent(parent, false);
            despawnObjects.Add(dropdown);

            return dropdownSelector;
        }
    }
}
