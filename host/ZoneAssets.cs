using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// The zones' dialogs (farm, quarry, animal zone), with the controls their code binds, and the zone prefabs'
    /// fields a saved prefab leaves empty (the Kin given to a zone and what the zone keeps of them).
    /// </summary>
    public static class ZoneAssets
    {
        /// <summary>The work list's rows (WorkManager): a command's icon, name and the Kin on it; a Kin's name.</summary>
        public static GameObject WorkItem, Assignee;

        /// <summary>Made in Prefabs.MakeAll, before the prefabs are wired and registered.</summary>
        public static void Dialogs()
        {
            // The farm: the seed list (an icon for each seed, its stock), the chosen crop's details and model,
            // the farmer and logger drop-downs, auto-harvest, OK / Cancel / Destroy / Quit and the first-run hint.
            var farm = Dialog("FarmingManagerUI", "FarmingManager");
            var farming = Make.Get(farm, "FarmingManager");
            var seedIcon = Rect(Prefabs.Prefab("SeedIcon"));
            seedIcon.AddComponent<Image>();
            seedIcon.AddComponent<Button>();
            Make.Child(seedIcon, "Image").AddComponent<Image>();
            Make.Text(seedIcon, "Quantity");
            Wiring.Set(farming, "seedIconPrefab", seedIcon);
            var servingIcon = Rect(Prefabs.Prefab("ServingIcon"));
            Make.Child(servingIcon, "Image").AddComponent<Image>();
            Wiring.Set(farming, "servingIconPrefab", servingIcon);
            Wiring.Set(farming, "seedsParent", Make.Child(farm, "Seeds").transform);
            var detail = Make.Child(farm, "DetailPane");
            Wiring.Set(farming, "detailPane", detail);
            Wiring.Set(farming, "servingSuggestionsParent", Make.Child(detail, "ServingSuggestions").transform);
            foreach (var text in new[] { "cropNameText CropName", "yieldText Yield", "nvText NV", "edibleText Edible", "recipeHeadingText RecipeHeading" })
                Wiring.Set(farming, text.Split(' ')[0], Make.Text(detail, text.Split(' ')[1]));
            foreach (var worker in new[] { "farmer Farmer", "logger Logger" })
            {
                var panel = Make.Child(farm, worker.Split(' ')[1] + "Panel");
                Wiring.Set(farming, worker.Split(' ')[0] + "Panel", panel);
                Wiring.Set(farming, worker.Split(' ')[0] + "Dropdown", Make.Child(panel, worker.Split(' ')[1] + "Dropdown").AddComponent<Dropdown>());
            }
            Wiring.Set(farming, "autoHarvestToggle", Make.Toggle(farm, "AutoHarvest", true));
            Buttons(farming, farm, "ok OKButton", "cancel CancelButton", "destroy DestroyButton", "quit QuitButton");

            // The quarry: the depth, whether the blocks above go too, a tick box for each Kin who mines, the ladder
            // warning, OK / Cancel / Stop / Quit and the first-run hint.
            var quarry = Dialog("QuarryManagerUI", "QuarryManager");
            var quarrying = Make.Get(quarry, "QuarryManager");
            Wiring.Set(quarrying, "mineLevelInputField", Make.Input(quarry, "MineLevelInput"));
            Wiring.Set(quarrying, "includeAboveToggle", Make.Toggle(quarry, "IncludeAbove"));
            Wiring.Set(quarrying, "kinParent", Make.Child(quarry, "Kin").transform);
            Wiring.Set(quarrying, "ladderErrorLabel", Make.Text(Make.Hidden(quarry, "LadderError"), "Text", "Not enough ladders").transform.parent.gameObject);
            var kinToggle = Rect(Prefabs.Prefab("KinToggle"));
            kinToggle.AddComponent<Toggle>();
            Make.Text(kinToggle, "Label");
            Wiring.Set(quarrying, "kinTogglePrefab", kinToggle);
            Buttons(quarrying, quarry, "ok OKButton", "cancel CancelButton", "stop StopButton", "quit QuitButton");

            // The animal zone: its name, the Kin who tends it, a tick box for each work, OK / Cancel / Remove / Quit and the hint.
            var animals = Dialog("AnimalZoneManagerUI", "AnimalZoneManagerUI");
            var tending = Make.Get(animals, "AnimalZoneManagerUI");
            Wiring.Set(tending, "zoneNameInputField", Make.Input(animals, "ZoneNameInput"));
            Wiring.Set(tending, "kinDropdown", Make.Child(animals, "KinDropdown").AddComponent<Dropdown>());
            foreach (var work in new[] { "shepherd Shepherding", "collect Collecting", "shear Shearing", "milk Milking", "hunt Hunting" })
                Wiring.Set(tending, work.Split(' ')[0] + "Toggle", Make.Toggle(animals, work.Split(' ')[1]));
            Buttons(tending, animals, "ok OKButton", "cancel CancelButton", "remove RemoveButton", "quit QuitButton");

            WorkItem = Rect(Prefabs.Prefab("WorkItem"));
            Make.Child(WorkItem, "Image").AddComponent<Image>();
            Make.Text(WorkItem, "Name");
            Make.Child(WorkItem, "Assignees");
            Assignee = Rect(Prefabs.Prefab("Assignee"));
            Make.Text(Assignee, "Text");
        }

        /// <summary>
        /// After the prefabs are wired: the zones' Kin and what the zones take from them are empty in a saved prefab
        /// (the zones look them up on the Kin given), and each zone's state is saved with it.
        /// </summary>
        public static void Unfill()
        {
            foreach (var zone in Prefabs.Zones)
            {
                var manager = Make.Get(zone, zone.name + "Manager");
                foreach (var field in new[] { "assignee", "pathFinder", "waypointManager", "commandQueue", "health", "farmer", "logger", "farmerHealth", "loggerHealth" })
                    if (manager.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) != null)
                        Wiring.Set(manager, field, null);
            }
        }

        /// <summary>A dialog prefab: a panel of the UserInterface with the hint its OK shows on the first run (a Footer with its button).</summary>
        static GameObject Dialog(string path, string component)
        {
            var go = Rect(Prefabs.Prefab(path, component));
            go.AddComponent<Image>();
            var hint = Make.Hidden(go, "HintDialog");
            Make.Text(hint, "Text");
            Make.Button(Make.Child(hint, "Footer"), "ContinueButton");
            Wiring.Set(Make.Get(go, component), "hintDialog", hint);
            return go;
        }

        static void Buttons(Component dialog, GameObject go, params string[] buttons)
        {
            foreach (var button in buttons)
                Wiring.Set(dialog, button.Split(' ')[0] + "Button", Make.Button(go, button.Split(' ')[1]));
        }

        static GameObject Rect(GameObject go)
        {
            go.AddComponent<RectTransform>();
            return go;
        }
    }
}
