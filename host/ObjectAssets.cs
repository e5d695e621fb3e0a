using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// The colony's furniture and machines (bed, cot, table with its chairs, crafting machines, research desk, doors and
    /// gates) with the components their code uses, the profile cards (InfoBuilders) of the Kin, animals and objects with
    /// the dialog prefabs they build, and the crafting and research dialogs that a click on a machine or desk opens.
    /// </summary>
    public static class ObjectAssets
    {
        public static GameObject CraftingDialog, ResearchDialog;
        static GameObject card, tabButton, valueAttribute, progressAttribute, editableAttribute, description, dotPoint, panel, dropdown, toolbelt;
        static readonly RenderTexture render = new RenderTexture(256, 256, 16, RenderTextureFormat.ARGB32);

        static readonly string[] Machines = { "CraftingBench", "CookingPot", "MetalworkingBench", "SmeltingFurnace" };

        /// <summary>Made in Prefabs.MakeAll once the object prefabs exist, before the prefabs are wired.</summary>
        public static void MakeAll()
        {
            if (card == null) MakeInfoPrefabs();
            Info(Prefabs.Kin, "KinInfoBuilder");
            var kin = Make.Get(Prefabs.Kin, "KinInfoBuilder");
            Wiring.Set(kin, "dialogPrefab", Card("KinInfoCard")); // the Kin's own card, by the name the tutorial looks for
            Wiring.Set(kin, "toolBeltIconPrefab", Rect(Prefabs.Prefab("ToolBeltIcon"), "Image"));
            Wiring.Set(kin, "skillsPanelPrefab", Rect(Prefabs.Prefab("SkillsPanel")));
            Wiring.Set(kin, "thoughtsPanelPrefab", Rect(Prefabs.Prefab("ThoughtsPanel")));
            foreach (var animal in NatureAssets.Animals.Concat(new[] { NatureAssets.Predator })) // the wolf too, kept out of the others' list
            {
                Info(animal, "AnimalInfoBuilder");
                Wiring.Set(Make.Get(animal, "AnimalInfoBuilder"), "dropdownAttribute", dropdown);
            }

            // A bed: the owner it is given (its AssignBedAction), where its sleeper lies.
            var bed = Furniture("Bed", "BedInfoBuilder");
            bed.tag = "Bed";
            Wiring.Set(Make.Get(bed, "BedInfoBuilder"), "dropdownAttribute", dropdown);
            Make.Child(bed, "KinHolder").transform.localPosition = new Vector3(0.5f, 0.5f, 0.5f);
            Make.Add(bed, "Bed");

            // A cot: the stork leaves the baby in its BabbyHolder.
            var cot = Furniture("Cot", "CotInfoBuilder");
            Make.Child(cot, "BabbyHolder").transform.localPosition = new Vector3(0.5f, 0.5f, 0.5f);
            Make.Add(cot, "CotController");
            Details(cot, "CraftingBench", "Furniture", 0);

            // A table with a chair on each side: a hungry Kin reserves a chair (tagged Table) and eats there.
            var table = Furniture("Table", "ObjectInfoBuilder");
            var chairs = new[] { new Vector3(0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, 1.5f) }.Select((at, i) =>
            {
                var chair = Make.Child(table.transform.Find("RotationPoint").gameObject, "Chair" + i);
                chair.tag = "Table";
                chair.transform.localPosition = at;
                return chair;
            }).ToArray();
            Make.Add(table, "Table");
            Wiring.Set(Make.Get(table, "Table"), "chairs", chairs);
            Details(table, "CraftingBench", "Furniture", 1);

            // The crafting machines: a Kin operates one for each queued item (the cooking pot cooks).
            foreach (var name in Machines)
            {
                var machine = Furniture(name, "ObjectInfoBuilder");
                Make.Add(machine, "ActionsTaken", "CraftingManager");
                var crafting = Make.Get(machine, "CraftingManager");
                Wiring.Set(crafting, "OperationSeconds", 10f);
                if (name == "CookingPot") Wiring.Set(crafting, "operateAction", Assets.Code.Commands.Actions.ActionType.Cook);
            }
            foreach (var name in new[] { "Bed", "ResearchDesk", "Door", "GateLeft", "GateRight", "MetalworkingBench", "SmeltingFurnace", "CookingPot" })
                Details(Find(name), "CraftingBench", null, 0);
            // What the cooking pot cooks and the furnace smelts, from the stock into the stock (ItemRequest).
            Crafted("CookingPot", "Roast Chicken", "Chicken Meat");
            Crafted("CookingPot", "Pancake", "Chicken Egg", "Milk");
            Crafted("CookingPot", "ChickenPotPie", "Chicken Meat", "Potato", "Carrot");
            Crafted("CookingPot", "ShepherdsPie", "Sheep Meat", "Potato", "Carrot");
            Crafted("SmeltingFurnace", "Steel", "Iron", "Coal");

            // The research desk: a Kin sits at it to research the active category.
            var desk = Furniture("ResearchDesk", null);
            desk.tag = "ResearchDesk";
            var seat = Make.Child(desk.transform.Find("RotationPoint").gameObject, "SittingPosition");
            seat.transform.localPosition = new Vector3(0.5f, 0f, -0.5f);
            Make.Add(desk, "ResearchDesk");
            Wiring.Set(Make.Get(desk, "ResearchDesk"), "_sittingPosition", seat.transform);
            Wiring.Set(Make.Get(desk, "ResearchDesk"), "_firstUseDialogPrefab", UiPrefabs.ResearchFirstUse);

            // Doors and gates: the leaf's ActionsTaken plays Open and Close (OpenLeft and CloseLeft for a left gate).
            foreach (var name in new[] { "Door", "GateLeft", "GateRight" })
            {
                var door = Find(name);
                door.tag = "Door";
                Wiring.Set(Make.Get(door, "EntityVolume"), "impathable", false);
                var leaf = Make.Child(door.transform.Find("RotationPoint").gameObject, "Leaf", "ActionsTaken");
                var animator = leaf.AddComponent<Animator>();
                var actions = Make.Get(leaf, "ActionsTaken");
                Wiring.Set(actions, "animator", animator);
                Wiring.Set(actions, "AnimationClips", new[] { "Open", "Close", "OpenLeft", "CloseLeft" }.Select(n => new AnimationClip { name = n }).ToArray());
                Make.Add(door, "Door");
                var d = Make.Get(door, "Door");
                Wiring.Set(d, "DoorSecondsToOpen", 1f);
                Wiring.Set(d, "DoorSecondsToClose", 1f);
                Wiring.Set(d, "_leftSide", name == "GateLeft");
            }

            MakeCraftingDialog();
            MakeResearchDialog();
        }

        /// <summary>After the prefabs are filled: nobody owns a bed and no cot holds a baby, as in the saved prefabs.</summary>
        public static void Unfill()
        {
            Wiring.Set(Make.Get(Find("Bed"), "Bed"), "owner", null);
            var cot = Make.Get(Find("Cot"), "CotController");
            foreach (var field in new[] { "parent1", "parent2", "geneticParent" }) Wiring.Set(cot, field, null);
        }

        /// <summary>
        /// Wires Selection2D (MainScene.Build, through UiPrefabs.Wire): the dialogs that stop a click from selecting,
        /// where a profile card goes (the Canvas, the taskbar hiding its icons) and the model it shows, the crafting and research
        /// dialogs; and the render objects that hold the models of the profile card and of the crafting dialog.
        /// </summary>
        public static void Wire(GameObject canvas, GameObject ui, GameObject engine)
        {
            var selection = Make.Get(ui.transform.Find("Selection2D").gameObject, "Selection2D");
            var dialogs = ui.transform.Find("Dialogs") != null ? ui.transform.Find("Dialogs").gameObject : Make.Child(ui, "Dialogs");
            Wiring.Set(selection, "dialogs", dialogs);
            var taskBar = ui.transform.Find("TaskBar");
            Wiring.Set(selection, "taskBarParent", canvas.transform); // the taskbar's parent: a card shows beside it
            Wiring.Set(selection, "taskbarIcons", taskBar.Find("MasterIconPanel").gameObject);
            Wiring.Set(selection, "objectHolder", RenderObject(engine, "CameraObjectRT-InfoDialog"));
            Wiring.Set(selection, "craftingDialogPrefab", CraftingDialog);
            Wiring.Set(selection, "researchDialogPrefab", ResearchDialog);
            RenderObject(engine, "CameraObjectRT-CraftingDialog");
        }

        /// <summary>A camera that renders the models under its ObjectHolder (on the ObjectRT layer) into a dialog's image.</summary>
        static Transform RenderObject(GameObject parent, string name)
        {
            var go = Make.Child(parent, name);
            var camera = go.AddComponent<Camera>();
            camera.targetTexture = render;
            var holder = Make.Child(go, "ObjectHolder");
            holder.transform.localPosition = new Vector3(0, 0, 2);
            return holder.transform;
        }

        static GameObject Find(string name)
        {
            return Prefabs.Objects.First(o => o.name == name);
        }

        /// <summary>An object prefab with what the context menu offers on it (Remove) and its profile card.</summary>
        static GameObject Furniture(string name, string infoBuilder)
        {
            var go = Find(name);
            Make.Add(go, "ContextActions", "RemoveObjectAction");
            Wiring.Set(Make.Get(go, "ContextActions"), "actions", new[] { (Assets.Code.Commands.Actions.BaseAction)Make.Get(go, "RemoveObjectAction") });
            if (infoBuilder != null) Info(go, infoBuilder);
            return go;
        }

        /// <summary>Where an object is crafted, and the research category that unlocks it (in order of priority).</summary>
        static void Details(GameObject go, string craftedAt, string research, int priority)
        {
            var details = go.GetComponent<Assets.Code.Objects.ObjectDetails>();
            details.craftingMethod = craftedAt;
            if (research == null) return;
            details.ResearchCategory = (Assets.Code.Objects.ResearchCategory)System.Enum.Parse(typeof(Assets.Code.Objects.ResearchCategory), research);
            details.ResearchPriority = priority;
            details.ResearchTimeToUnlock = 120f;
        }

        /// <summary>
        /// An item a machine makes (not placeable): its object prefab, made of one of each ingredient (not under the
        /// item's own Resources path, where the game looks for a food's model).
        /// </summary>
        static void Crafted(string machine, string item, params string[] ingredients)
        {
            var details = Prefabs.Prefab("Crafted/" + item, "ObjectDetails").GetComponent<Assets.Code.Objects.ObjectDetails>();
            details.name = item;
            details.SetDetails(item, item, null);
            Wiring.Set(details, "description", item);
            Wiring.Set(details, "objectType", Prefabs.Blocks.GetDefinition(item).Category);
            details.PlacementStyles = new[] { Assets.Code.Objects.PlacementStyle.NotPlaceable };
            details.recipe = ingredients.Select(i => new Assets.Code.Commands.ResourceRequirement(i, false, 1)).ToArray();
            details.craftingMethod = machine;
            Prefabs.Objects.Add(details.gameObject);
        }

        /// <summary>A profile card builder on a prefab, with the card, its controls and panels, and the image its model renders to.</summary>
        public static void Info(GameObject go, string builder)
        {
            if (card == null) MakeInfoPrefabs();
            Make.Add(go, builder);
            var b = Make.Get(go, builder);
            foreach (var pair in new[] { "dialogPrefab", "tabButtonPrefab", "buttonPrefab", "progressAttributePrefab", "valueAttributePrefab",
                "editableValueAttributePrefab", "descriptionPrefab", "dotPointPrefab", "statsPanelPrefab", "inventoryPanelPrefab" }
                .Zip(new[] { card, tabButton, tabButton, progressAttribute, valueAttribute, editableAttribute, description, dotPoint, panel, toolbelt }, (f, p) => new { f, p }))
                Wiring.Set(b, pair.f, pair.p);
            Wiring.Set(b, "renderTexture", render);
        }

        /// <summary>A profile card: the image its model renders to and the panel of its tab buttons.</summary>
        static GameObject Card(string name)
        {
            var go = Rect(Prefabs.Prefab(name));
            Make.Child(go, "RawImage").AddComponent<RawImage>();
            Make.Child(go, "ButtonsPanel");
            return go;
        }

        static void MakeInfoPrefabs()
        {
            card = Card("InfoCard");
            tabButton = Rect(Prefabs.Prefab("TabButton"));
            tabButton.AddComponent<Image>();
            tabButton.AddComponent<Button>();
            Make.Text(tabButton, "Text");
            valueAttribute = Rect(Prefabs.Prefab("ValueAttribute"));
            Make.Text(valueAttribute, "Name");
            Make.Text(valueAttribute, "Value");
            progressAttribute = Rect(Prefabs.Prefab("ProgressAttribute"));
            Make.Text(progressAttribute, "Name");
            Make.Text(progressAttribute, "Value");
            Make.Slider(progressAttribute, "ProgressBar");
            editableAttribute = Rect(Prefabs.Prefab("EditableValueAttribute"));
            Make.Text(editableAttribute, "Name");
            Make.Input(editableAttribute, "Value");
            description = Rect(Prefabs.Prefab("DescriptionPanel"));
            Make.Text(description, "NameText");
            Make.Text(description, "DescriptionText");
            dotPoint = Rect(Prefabs.Prefab("DotPoint"));
            Make.Text(dotPoint, "Value");
            panel = Rect(Prefabs.Prefab("StatsPanel"));
            toolbelt = Rect(Prefabs.Prefab("InventoryPanel"));
            Make.Child(toolbelt, "Toolbelt");
            dropdown = Rect(Prefabs.Prefab("DropdownAttribute"));
            dropdown.AddComponent<Dropdown>();
            Make.Text(dropdown, "Label");

            // The Kin's details dialog (KinInfoBuilder loads it, its sections and their lines from Resources).
            var details = Rect(Prefabs.Prefab("KinDetailDialog"));
            Make.Child(Make.Child(details, "KinModel"), "Image").AddComponent<RawImage>();
            Make.Text(Make.Child(details, "KinNameText"), "Text");
            Make.Child(Make.Child(details, "LeftPane"), "BottomPane");
            Make.Child(details, "RightPane");
            Make.Text(Rect(Prefabs.Prefab("SectionPanel")), "HeadingText");
            Prefabs.Row.AddComponent<Text>();
        }

        /// <summary>The crafting dialog of a machine: what it crafts by category and search, the recipe, craft one or many, the queue.</summary>
        static void MakeCraftingDialog()
        {
            var dialog = CraftingDialog = Rect(Prefabs.Prefab("CraftingDialog", "CraftingDialogController"));
            var c = Make.Get(dialog, "CraftingDialogController");
            var fields = new object[] {
                "machineIcon", Make.Child(dialog, "MachineIcon").AddComponent<Image>(), "headingText", Make.Text(dialog, "Heading"),
                "quitButton", Make.Button(dialog, "Quit"), "categoryIconParent", Make.Child(dialog, "Categories").transform,
                "categoryIconPrefab", Icon("CategoryIcon"), "searchInput", Make.Input(dialog, "Search"), "iconsParent", Make.Child(dialog, "Icons").transform,
                "iconPrefab", Icon("CraftableIcon"), "itemNameText", Make.Text(dialog, "ItemName"), "itemDescriptionText", Make.Text(dialog, "Description"),
                "recipeParent", Make.Child(dialog, "Recipe").transform, "recipeIconPrefab", Icon("IngredientIcon"),
                "craftSingleButton", Make.Button(dialog, "CraftSingle"), "craftManyButton", Make.Button(dialog, "CraftMany"),
                "detailsPanel", Make.Child(dialog, "Details"), "resourcesWarningText", Make.Text(dialog, "NotEnoughResourcesText").gameObject,
                "queueParent", Make.Child(dialog, "Queue").transform, "queueIconPrefab", Icon("QueuedIcon", "DequeueButton", "DequeueAllButton"),
                "okButton", Make.Button(dialog, "OK") };
            for (int i = 0; i < fields.Length; i += 2) Wiring.Set(c, (string)fields[i], fields[i + 1]);
        }

        /// <summary>The research dialog: a button for each category with its progress, the category's objects, OK, Close and Cancel.</summary>
        static void MakeResearchDialog()
        {
            var dialog = ResearchDialog = Rect(Prefabs.Prefab("ResearchDialog", "ResearchDialog"));
            var r = Make.Get(dialog, "ResearchDialog");
            var category = Rect(Prefabs.Prefab("ResearchCategory"));
            category.AddComponent<Image>();
            category.AddComponent<Button>();
            Make.Text(category, "Text");
            Make.Slider(category, "ProgressBar");
            var icon = Rect(Prefabs.Prefab("ResearchItem"));
            Make.Text(icon, "ProgressText");
            Make.Child(icon, "ItemIcon").AddComponent<Image>();
            Make.Text(icon, "ItemName");
            var fields = new object[] {
                "_researchCategoryPrefab", category, "_okButton", Make.Button(dialog, "ResearchOK"), "_closeButton", Make.Button(dialog, "ResearchClose"),
                "_cancelButton", Make.Button(dialog, "ResearchCancel"), "_childParent", Make.Child(dialog, "Categories").transform,
                "_activeResearchText", Make.Text(dialog, "ActiveResearch"), "_iconParent", Make.Child(dialog, "Items").transform, "_iconPrefab", icon };
            for (int i = 0; i < fields.Length; i += 2) Wiring.Set(r, (string)fields[i], fields[i + 1]);
        }

        /// <summary>An icon of the crafting dialog: a button with an Image, a Quantity and its own buttons.</summary>
        static GameObject Icon(string name, params string[] buttons)
        {
            var icon = Rect(Prefabs.Prefab(name));
            icon.AddComponent<Image>();
            icon.AddComponent<Button>();
            Make.Child(icon, "Image").AddComponent<Image>();
            Make.Text(icon, "Quantity");
            foreach (var b in buttons) Make.Button(icon, b);
            return icon;
        }

        static GameObject Rect(GameObject go, string image = null)
        {
            go.AddComponent<RectTransform>();
            if (image != null) Make.Child(go, image).AddComponent<Image>();
            return go;
        }
    }
}
