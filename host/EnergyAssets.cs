using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// The energy objects (generators, battery, electric fence) with the components their code uses and the power
    /// profile card (PowerInfoBuilder, ObjectAssets.Info), the fence's pulse colours, and the inventory dialog the
    /// Inventory icon opens.
    /// </summary>
    public static class EnergyAssets
    {
        static GameObject inventoryIcon, categoryIcon;

        /// <summary>
        /// Made in Prefabs.MakeAll after the object prefabs (Prefabs.ObjectPrefab, one for each Constructable block),
        /// before the prefabs are wired and registered.
        /// </summary>
        public static void MakeAll()
        {
            // name, energy per second made, fuel (block, quantity, seconds a unit burns)
            Generator("WindTurbine", 10).AddComponent(Make.T("WindTurbine"));
            Make.Child(Find("WindTurbine").transform.Find("RotationPoint").gameObject, "Rotor").AddComponent<UnityStandardAssets.Utility.AutoMoveAndRotate>();
            Generator("SolarPanel", 10).AddComponent(Make.T("SolarPanel"));
            var hydro = Generator("HydroPowerPlant", 20);
            Wiring.Set(hydro.AddComponent(Make.T("HydroPowerPlant")), "waterWarning", Make.Hidden(hydro, "WaterWarning"));
            var coal = Generator("CoalPowerPlant", 40);
            Wiring.Set(Make.Get(coal, "EnergyProducer"), "fuel", new Assets.Code.Commands.ResourceRequirement("Coal", false, 1));
            Wiring.Set(Make.Get(coal, "EnergyProducer"), "fuelBurnTime", 10f);
            Wiring.Set(coal.AddComponent(Make.T("CoalPowerPlant")), "_smokeParticleSystems", new[] { Make.Child(coal, "Smoke").AddComponent<ParticleSystem>() });
            var nuclear = Generator("NuclearPowerPlant", 100);
            Wiring.Set(Make.Get(nuclear, "EnergyProducer"), "GenerationRate", 1f); // set in its inspector: it burns no fuel that would set it
            Wiring.Set(nuclear.AddComponent(Make.T("NuclearPowerPlant")), "_smokeParticleSystems", new[] { Make.Child(nuclear, "Steam").AddComponent<ParticleSystem>() });
            foreach (var smoke in new[] { coal, nuclear }.Select(g => g.GetComponentInChildren<ParticleSystem>(true)))
            {
                var emission = smoke.emission;
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(20);
            }

            // The battery: stores what producers in range make, gives it to consumers in range.
            var battery = Storage(Find("Battery"), "EnergyStorage", "Storage", 1000);
            Wiring.Set(battery, "flow", Assets.Code.Energy.FlowMethod.Both);
            Wiring.Set(battery, "inputEPS", 20f);

            // The electric fence: a consumer (Predator reads its group "FenceElec") that glows while powered, with a
            // warning marker over it while not.
            var fence = Find("ElectricFence");
            Wiring.Set(Make.Get(fence, "ObjectDetails"), "ObjectGroup", "FenceElec");
            var consumer = Storage(fence, "EnergyConsumer", "Consumer", 0);
            Wiring.Set(consumer, "inputEPS", 2f);
            var indicator = Make.Hidden(fence, "PowerIndicator", "PowerIndicator");
            Wiring.Set(Make.Get(indicator, "PowerIndicator"), "imagePrefab", UiPrefabs.Marker);
            Wiring.Set(consumer, "powerIndicator", indicator);
            Make.Add(fence, "ElectricFence");
            var glow = Make.Get(fence, "ElectricFence");
            Wiring.Set(glow, "_energyConsumer", consumer);
            var rotation = fence.transform.Find("RotationPoint").gameObject;
            foreach (var part in new[] { "_yelowMeshRenderer Wire", "_metalMeshRenderer Posts" }.Select(p => p.Split(' ')))
            {
                var renderer = Make.Child(rotation, part[1]).AddComponent<MeshRenderer>();
                renderer.sharedMaterial = new Material(Shader.Find("Standard"));
                Wiring.Set(glow, part[0], renderer);
            }

            // The inventory dialog's icons: a category button and a stock entry (its image and quantity).
            categoryIcon = Prefabs.Prefab("InventoryCategoryIcon");
            categoryIcon.AddComponent<RectTransform>();
            categoryIcon.AddComponent<Image>();
            categoryIcon.AddComponent<Button>();
            Make.Child(categoryIcon, "Image").AddComponent<Image>();
            inventoryIcon = Prefabs.Prefab("InventoryIcon");
            inventoryIcon.AddComponent<RectTransform>();
            Make.Child(inventoryIcon, "Image").AddComponent<Image>();
            Make.Text(inventoryIcon, "Quantity");
        }

        static GameObject Find(string name)
        {
            return Prefabs.Objects.First(o => o.name == name);
        }

        /// <summary>A generator: a sending store of type Producer, the producer, the range it reaches.</summary>
        static GameObject Generator(string name, float eps)
        {
            var go = Find(name);
            var storage = Storage(go, "EnergyStorage", "Producer", 100);
            Wiring.Set(storage, "flow", Assets.Code.Energy.FlowMethod.Send);
            Make.Add(go, "EnergyProducer");
            Wiring.Set(Make.Get(go, "EnergyProducer"), "generateEPS", eps);
            Wiring.Set(Make.Get(go, "EnergyProducer"), "fuel", new Assets.Code.Commands.ResourceRequirement("", false, 0)); // burns nothing
            return go;
        }

        /// <summary>
        /// The store (or consumer) of an energy object, its range shown by a projector (EnergyProjectorController:
        /// lit while it holds or sends energy), the power card its selection opens, where it is made and researched.
        /// </summary>
        static Component Storage(GameObject go, string type, string machine, float capacity)
        {
            Make.Add(go, type);
            var storage = Make.Get(go, type);
            Wiring.Set(storage, "energyMachineType", System.Enum.Parse(typeof(Assets.Code.Energy.EnergyMachineType), machine));
            Wiring.Set(storage, "totalStorageEnergy", capacity);
            var range = Make.Hidden(go, "EnergyRange");
            var projector = range.AddComponent<Projector>();
            Wiring.Set(storage, "energyRangeProjector", range);
            Make.Add(go, "EnergyProjectorController");
            var shown = Make.Get(go, "EnergyProjectorController");
            Wiring.Set(shown, "energyStorage", storage);
            Wiring.Set(shown, "projector", projector);
            Wiring.Set(shown, "projectorTransmittingOff", new Material(Shader.Find("Standard")) { name = "TransmittingOff" });
            Wiring.Set(shown, "projectorTransmittingOn", new Material(Shader.Find("Standard")) { name = "TransmittingOn" });
            ObjectAssets.Info(go, "PowerInfoBuilder");
            // made at the metalworking bench once the Energy research unlocks it
            var details = go.GetComponent<Assets.Code.Objects.ObjectDetails>();
            details.craftingMethod = "MetalworkingBench";
            details.ResearchCategory = Assets.Code.Objects.ResearchCategory.Energy;
            details.ResearchPriority = Prefabs.Objects.IndexOf(go);
            details.ResearchTimeToUnlock = 120f;
            return storage;
        }

        /// <summary>
        /// The scene's parts (MainScene.Build): the fence pulse's colours, and the inventory dialog with the Inventory
        /// icon that opens it.
        /// </summary>
        public static void Wire(GameObject engine, GameObject ui, GameObject icons)
        {
            var fences = Make.Get(engine, "ElectricFenceManager");
            Wiring.Set(fences, "_yellowEmissionStart", Color.black);
            Wiring.Set(fences, "_yellowEmissionEnd", new Color(1f, 0.9f, 0f));
            Wiring.Set(fences, "_metalEmissionStart", Color.black);
            Wiring.Set(fences, "_metalEmissionEnd", new Color(0.4f, 0.6f, 1f));

            var dialog = ui.transform.Find("GlobalInventoryDialog").gameObject;
            var controller = Make.Get(dialog, "GlobalInventoryDialogController");
            Wiring.Set(controller, "categoryIconPrefab", categoryIcon);
            Wiring.Set(controller, "inventoryIconPrefab", inventoryIcon);
            Wiring.Set(controller, "categoryParent", Make.Child(dialog, "Categories").transform);
            Wiring.Set(controller, "inventoryParent", Make.Child(dialog, "Items").transform);
            Wiring.Set(controller, "headingText", Make.Text(dialog, "Heading"));
            Wiring.Set(controller, "search", Make.Input(dialog, "InventorySearch"));
            // a category button for each kind of stock the inventory holds (the icon is the sprite of a block of it)
            var groups = new[] { "Block Blocks Stone1", "Item Items Wood", "Food Food Carrot", "Seed Seeds Carrot Seed", "Constructable Objects Ladder" }
                .Select((g, i) =>
                {
                    var parts = g.Split(new[] { ' ' }, 3);
                    return new Assets.Code.UI.InventoryInterface.BlockGroup
                    {
                        order = i,
                        itemType = (Assets.Code.BlockData.ItemType)System.Enum.Parse(typeof(Assets.Code.BlockData.ItemType), parts[0]),
                        friendlyName = parts[1],
                        resourceName = parts[2],
                    };
                }).ToArray();
            Wiring.Set(controller, "blockGroups", groups);
            Make.Button(dialog, "CloseInventory", () => dialog.SetActive(false));
            icons.transform.Find("Inventory").GetComponent<Button>().onClick.AddListener(() => dialog.SetActive(!dialog.activeSelf));
        }
    }
}
