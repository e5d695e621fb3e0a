/*
 * Builds the info dialog for a selected animal: it instantiates the dialog prefab under the task
 * bar, shows the render texture in its RawImage, and adds a Stats tab, a Zone tab for
 * non-predators and a Debug tab when cheats are active. A dummy clone of the animal is placed
 * under objectHolder as the preview model. Each frame, Update copies the live animal's
 * rotation-point rotation onto the clone's. The clone's own ActionsTaken is disabled, and its
 * Animator is handed to the original's ActionsTaken to mirror. The holders must be assigned before
 * any tab is created, and base.BuildDialog runs last.
 */
using System.Linq;
using Assets.Code.Animals;
using Assets.Code.Attributes;
using Assets.Code.Forge;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using Assets.Code.World;
using Assets.Code.Zones;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Assets.Code.UI.InfoDialog
{
    internal class AnimalInfoBuilder : InfoBuilderBase
    {
        [SerializeField]
        private GameObject dropdownAttribute;

        /// <summary>
        /// Rotation points of the preview clone and the live animal; both stay null until
        /// CreateAnimalModel runs, which Update relies on.
        /// </summary>
        private GameObject cloneRP;
        private GameObject animalRP;

        protected override void BuildDialog(GameObject go)
        {
            instance = Instantiate(dialogPrefab);
            instance.transform.SetParent(taskBarParent, false);
            instance.FindChild("RawImage").GetComponent<RawImage>().texture = renderTexture;
            tabHolder = instance.transform;
            tabButtonsHolder = instance.FindChild("ButtonsPanel");

            CreateAnimalModel(go);
            CreateStatsTab(go);
            // Predators get no zone assignment tab.
            if (go.GetComponent<Predator>() == null)
                CreateZoneTab(go);
            if (ChatController.Instance.CheatsActive)
                CreateDebugTab(go);

            // CreateStatsTab is the first tab added here, so the Stats panel is the one opened at
            // first.
            ShowTabPanel(tabPanels[0]);

            base.BuildDialog(go);
        }

        private void CreateDebugTab(GameObject go)
        {
            var panel = Instantiate(statsPanelPrefab);
            panel.transform.SetParent(tabHolder, false);
            tabPanels.Add(panel);
            // Only hens and beehives get a debug action; any other animal gets an empty Debug tab
            // that still has its button.
            if (go.GetComponent<AnimalInfo>().AnimalName == "Hen")
            {
                CreateButton("Lay Egg", () => go.GetComponent<EggLayer>().DebugLayEgg(), panel.transform);
            }
            else if (go.GetComponent<AnimalInfo>().AnimalName == "Beehive")
            {
                CreateButton("Produce Honey", () => go.GetComponent<HoneyProducer>().DebugProduceHoney(), panel.transform);
            }

            CreateTabButton("Debug", panel);
        }

        private void CreateZoneTab(GameObject go)
        {
            var panel = Instantiate(statsPanelPrefab);
            panel.transform.SetParent(tabHolder, false);
            tabPanels.Add(panel);

            var animalInfo = go.GetComponent<AnimalInfo>();
            // "None" sits at index 0, so each dropdown index maps straight into this array. With
            // zones North and South the options are None, North, South; picking 2 assigns "South"
            // and picking 0 clears the zone to null.
            var zoneNames = new[] {"None"}
                .Concat(AnimalZoneManager.ZoneManagers.Select(z => z.ZoneName)).ToArray();

            var zoneAssigned = !string.IsNullOrEmpty(animalInfo.AssignedZone)
                ? animalInfo.AssignedZone
                : "None";

            var dropdown = CreateDropdownAttribute(zoneAssigned, panel.transform, zoneNames);
            // An assigned zone that no longer matches any zone manager selects "None" instead.
            if (zoneNames.Contains(zoneAssigned))
                dropdown.value = zoneNames.IndexOf(zoneAssigned);
            else
                dropdown.value = 0;

            dropdown.onValueChanged.RemoveAllListeners();
            // The value is set before this listener is attached, so the initial selection does not
            // write back into AssignedZone.
            dropdown.onValueChanged.AddListener(i => { animalInfo.AssignedZone = i == 0 ? null : zoneNames[i]; });

            CreateTabButton("Zone", panel);
        }

        private Dropdown CreateDropdownAttribute(string defaultText, Transform parent, params string[] values)
        {
            var dropdown = Instantiate(dropdownAttribute);
            dropdown.FindChild("Label").GetComponent<Text>().text = defaultText;
            var dropdownSelector = dropdown.GetComponent<Dropdown>();
            dropdownSelector.options.Clear();
            dropdownSelector.options.AddRange(values.Select(v => new Dropdown.OptionData(v)));
            dropdown.transform.SetParent(parent, false);
            // Registered in the base class's despawnObjects list along with the other objects it
            // tracks.
            despawnObjects.Add(dropdown);

            return dropdownSelector;
        }

        private void CreateStatsTab(GameObject go)
        {
            var panel = Instantiate(statsPanelPrefab);
            panel.transform.SetParent(tabHolder, false);
            tabPanels.Add(panel);

            var animalInfo = go.GetComponent<AnimalInfo>();
            var actionsTaken = go.GetComponent<ActionsTaken>();
            var breeding = go.GetComponent<AnimalBreedingController>();
            var wool = go.GetComponent<Wool>();
            var milk = go.GetComponent<Milk>();

            CreateValueAttribute("Species", animalInfo.AnimalType, panel.transform);
            CreateValueAttribute("Type", animalInfo.FriendlyName, panel.transform);

            // Animals with Gender.None show neither a Gender row nor an Age row.
            if (animalInfo.Gender != Gender.None)
            {
                CreateValueAttribute("Gender", animalInfo.Gender.ToString(), panel.transform);
                CreateValueAttribute("Age", animalInfo.Adult ? "Adult" : "Youth", panel.transform);
            }

            // Live attributes take a lambda, so the row can show the current value rather than a
            // snapshot taken at build time.
            if (breeding)
                CreateLiveValueAttribute("Status", () => breeding.Status, panel.transform, 11);

            // Yield and nutrition rows appear only when MeatYield names a block; that block's
            // definition is looked up once for its name and once for its ID.
            if (!string.IsNullOrEmpty(animalInfo.MeatYield.blockName))
            {
                CreateValueAttribute("Yield", string.Format("{0} (x{1})",
                        BlockManager.GetDefinition(animalInfo.MeatYield.blockName).FriendlyName,
                        animalInfo.MeatYield.qty),
                    panel.transform);
                CreateValueAttribute("Nutritional Value",
                    string.Format("{0:0} nV", FoodRegister.GetNV(new Block(BlockManager.GetDefinition(animalInfo.MeatYield.blockName).BlockID))),
                    panel.transform);
            }

            if (actionsTaken)
                CreateLiveValueAttribute("Current Action", () => actionsTaken.CurrentAction, panel.transform, 11);

            if (wool)
                CreateLiveProgressAttribute("Wool", () => wool.WoolGrowthPct, panel.transform);
            if (milk)
                CreateLiveProgressAttribute("Milk", () => milk.MilkPct, panel.transform);

            CreateTabButton("Stats", panel);
        }

        private void CreateAnimalModel(GameObject go)
        {
            clonedAnimal = CloneAnimal(go);
            // The clone and its children go to the ObjectRT layer, apart from the world objects.
            clonedAnimal.SetLayerRecursively(LayerMask.NameToLayer("ObjectRT"));
            clonedAnimal.transform.SetParent(objectHolder, false);
            clonedAnimal.transform.localPosition = Vector3.zero;

            cloneRP = clonedAnimal.FindRotationPoint().gameObject;
            animalRP = go.FindRotationPoint().gameObject;

            // The clone must not run its own actions; its animation comes from the original
            // instead.
            var actions = clonedAnimal.GetComponent<ActionsTaken>();
            if (actions != null)
                actions.enabled = false;
            var animator = clonedAnimal.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                // The original must carry ActionsTaken whenever the clone has an Animator, since
                // it is used without a null check.
                var originalActions = go.GetComponent<ActionsTaken>();
                originalActions.MirrorAnimation(animator);
                originalActions.SetMirrorAnimation();
            }

            // The rotation is reset here, then Update keeps it in step with the live animal.
            cloneRP.transform.localRotation = Quaternion.identity;
            enabled = true;
        }

        private GameObject CloneAnimal(GameObject go)
        {
            var ai = go.GetComponent<AnimalInfo>();
            var am = FindObjectOfType<AnimalManager>();
            // First throws if no prefab in the AnimalManager list has a matching AnimalName.
            var prefab = am.animalPrefabs.First(p => p.GetComponent<AnimalInfo>().AnimalName == ai.AnimalName);
            var clone = Instantiate(prefab);
            clone.ConvertToDummyObject(
                typeof(ActionsTaken),
                typeof(Animator));

            return clone;
        }

        protected override void Update()
        {
            base.Update();

            // Guards against frames before CreateAnimalModel has run and against either object
            // having been destroyed.
            if (cloneRP != null && animalRP != null)
            {
                cloneRP.transform.localRotation = animalRP.transform.localRotation;
            }
        }


    }
}
