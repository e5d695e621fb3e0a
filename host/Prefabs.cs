using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// The game's assets the running jobs load: prefabs (Resources paths and the prefab fields of the scenes'
    /// components) with the components their users look up, and the ScriptableObject assets. Art is blank.
    /// </summary>
    public static class Prefabs
    {
        /// <summary>
        /// Keyed by run-time type, so a second asset of the same type replaces the first.
        /// </summary>
        static readonly Dictionary<Type, UnityEngine.Object> shared = new Dictionary<Type, UnityEngine.Object>();
        /// <summary>
        /// Stays true across UnityPlayer.Reset, so a reset only registers the assets again.
        /// </summary>
        static bool done;

        public static List<GameObject> Zones = new List<GameObject>();
        public static GameObject Selection, Kin, CommandTarget, Teleporter, SaveEntry, OkCancelDialog, Row, IdentifiedObject, Grass;
        public static GameObject ContextMenuButton, ToolIcon, KinAllocation;
        public static List<GameObject> Objects = new List<GameObject>();
        public static List<GameObject> Tools = new List<GameObject>();
        public static List<GameObject> BodyParts = new List<GameObject>();
        public static Assets.Code.Blocks.BlockManager Blocks;

        /// <summary>
        /// Makes the assets once a process, as a player's assets live as long as it does (the game's statics keep
        /// them), registers them for Resources.Load (again after UnityPlayer.Reset), and offers them to the scene
        /// being built as the objects of their types.
        /// </summary>
        public static void Register()
        {
            if (!done)
            {
                done = true;
                MakeAll();
            }
            // The registry is filled on every call, since a reset empties it while the assets
            // themselves live on.
            foreach (var pair in resources) UnityPlayer.RegisterResource(pair.Key, pair.Value);
            foreach (var pair in shared) Wiring.Shared[pair.Key] = pair.Value;
        }

        static readonly Dictionary<string, UnityEngine.Object> resources = new Dictionary<string, UnityEngine.Object>();

        static readonly Dictionary<GameObject, string> made = new Dictionary<GameObject, string>();

        /// <summary>
        /// A prefab: a GameObject with the named components, made inactive so that nothing wakes on it; at the end of
        /// MakeAll it becomes an asset under its Resources path (then active: instances wake, the asset does not).
        /// </summary>
        public static GameObject Prefab(string path, params string[] components)
        {
            var go = new GameObject(path);
            // Made inactive before components are added, so Unity runs no Awake on them while they
            // are wired.
            go.SetActive(false);
            Make.Add(go, components);
            made[go] = path;
            return go;
        }

        static void Asset(UnityEngine.Object asset)
        {
            shared[asset.GetType()] = asset;
        }

        static void MakeAll()
        {
            // The name lists KinInfo picks names from.
            resources.Add("names_male", new TextAsset("Aldric\nBram\nCedric\nDunstan\nEdwin\nGareth\nOswin\nWulfric"));
            resources.Add("names_female", new TextAsset("Aelfwyn\nBeatrix\nCwen\nEdith\nGodiva\nHilda\nMildred\nWynn"));
            resources.Add("names_surname", new TextAsset("Ashdown\nBrook\nCarter\nFletcher\nHale\nMiller\nThatcher\nWright"));
            // Kept inactive, so objects placed under it never wake.
            var placeholders = new GameObject("PrefabPlaceholders");
            placeholders.SetActive(false);
            // The block definitions: one asset, shared by the scenes and the object database.
            var blockManager = Prefab("BlockManager", "BlockManager");
            // Blocks must be set here: the tools below call Blocks.CreateBlock.
            var blocks = Blocks = blockManager.GetComponent<Assets.Code.Blocks.BlockManager>();
            Asset(blocks);

            // The Kin: every component its users look up on a Kin, and the body parts KinMaker builds it from.
            foreach (var gender in new[] { "Male", "Female" })
                foreach (var age in new[] { "Child", "Adult", "Elderly" })
                    foreach (var part in new[] { "Torso", "Head", "Arm", "Leg" })
                    {
                        // 2 genders × 3 ages × 4 parts = 24 body-part prefabs.
                        var go = Prefab("BodyPart " + gender + age + part, "BodyPartDefinition");
                        var def = Make.Get(go, "BodyPartDefinition");
                        Wiring.Set(def, "modelSetName", gender);
                        Wiring.Set(def, "partID", gender + age + part);
                        // Enum turns the string into the field's own enum type; a name missing
                        // from that enum throws.
                        Wiring.Set(def, "gender", Enum(def, "gender", gender));
                        Wiring.Set(def, "ageID", Enum(def, "ageID", age));
                        Wiring.Set(def, "bodyPart", Enum(def, "bodyPart", part));
                        Wiring.Set(def, "ethnicity", Enum(def, "ethnicity", "None"));
                        // The attach points KinMaker hangs the limbs on, and the feet it stands the Kin on.
                        if (part == "Torso")
                            foreach (var point in new[] { "Head", "LeftArm", "RightArm", "LeftLeg", "RightLeg" })
                                Make.Child(Make.Child(go, point + "RotationPoint"), "AttachPoint");
                        if (part == "Leg") go.AddComponent<BoxCollider>();
                        if (part == "Arm") Make.Child(go, "ToolSlot"); // where CommandQueue hangs the tool in use
                        BodyParts.Add(go);
                    }
            Kin = Prefab("Kin", "Identifier", "PersistenceItems", "KinInfo", "AssignedSkills", "Health", "CommandQueue", "CharacterSteering",
                "WaypointManager", "Pathfinder", "PathValidator", "ActionsTaken", "SpeechManager", "ContextActions", "DiseaseController",
                "SignalMove", "RandomMovement", "KinMaker", "Burden", "LookAtController", "NotifyIcon");
            Kin.tag = "Kin";
            Kin.AddComponent<Animator>();
            Kin.AddComponent<BoxCollider>();
            Make.Child(Kin, "RotationPoint");
            // the tool belt, saved with its Kin (a child's own ID and its Burden)
            var toolBelt = Make.Child(Kin, "Tool", "Identifier", "PersistenceItems", "Burden");
            Wiring.Set(Make.Get(toolBelt, "Identifier"), "IsChildID", true);
            Wiring.Set(Make.Get(toolBelt, "PersistenceItems"), "Components", new[] { Make.Get(toolBelt, "Burden") });
            Wiring.Set(Make.Get(Kin, "KinInfo"), "_toolBurden", Make.Get(toolBelt, "Burden"));
            // Identify empties PersistenceItems.Components, so it must run before the Kin's own
            // list is set at 603.
            Identify(Kin, "Kin");
            KinAssets.MakeAll(Kin);
            Wiring.Set(Make.Get(Kin, "KinMaker"), "bodyPartPrefabs", BodyParts.ToArray());
            var persist = Make.Get(Kin, "PersistenceItems");
            Wiring.Set(persist, "IncludeActions", true);
            // Components the Kin lacks are dropped, so the list holds no nulls.
            Wiring.Set(persist, "Components", new[] { "KinInfo", "AssignedSkills", "Health", "KinMaker", "Burden", "CommandQueue" }
                .Select(c => Make.Get(Kin, c)).Where(c => c != null).ToArray());

            // Command targets (work on a block), the generic identified object, UI rows and dialogs.
            CommandTarget = Prefab("Command Target", "Identifier", "PersistenceItems", "ContextActions");
            CommandTarget.AddComponent<BoxCollider>();
            Identify(CommandTarget, "Command Target");
            Wiring.Set(Make.Get(CommandTarget, "PersistenceItems"), "IncludeActions", true);
            IdentifiedObject = Prefab("Identified Object", "Identifier", "PersistenceItems");
            Identify(IdentifiedObject, "Identified Object");
            foreach (var child in new[] { "TillChildPrefab", "MiningChildPrefab", "BlockChildPrefab" })
                Prefab(child).AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            foreach (var zone in new[] { "AnimalZone", "FarmZone", "QuarryZone" })
            {
                var go = Prefab(zone, "Identifier", "PersistenceItems", zone + "Manager");
                // The zone's outline on the ground (SelectionRect), fading in under the mouse (ImageColourFader).
                var outline = Make.Child(go, "Outline", "SelectionRect");
                outline.AddComponent<Image>();
                Make.Add(outline, "ImageColourFader");
                Identify(go, zone);
                Wiring.Set(Make.Get(go, "PersistenceItems"), "Components", new[] { Make.Get(go, zone + "Manager") }); // the zone's settings and work
                if (zone != "QuarryZone") Wiring.Set(Make.Get(go, zone + "Manager"), "errorPanel", Make.Hidden(go, "ErrorPanel")); // shown while its Kin is dead
                Zones.Add(go);
            }
            Selection = Prefab("Selection", "Identifier", "PersistenceItems", "SelectionManager");
            Identify(Selection, "Selection");
            Wiring.Set(Make.Get(Selection, "PersistenceItems"), "Components", new[] { Make.Get(Selection, "SelectionManager") }); // a designation's blocks and work
            // Takes the BlockChildPrefab made at 613, which must come first.
            Wiring.Set(Make.Get(Selection, "SelectionManager"), "childPrefab", made.Keys.First(p => p.name == "BlockChildPrefab")); // the marker a loaded designation shows (a prefab is saved as null)
            ZoneAssets.Dialogs();
            // The night creatures: a wisp pulses its light, an owl flies between its emitter's sitting points.
            foreach (var wisp in new[] { "WispPurple", "WispGreen" })
                Prefab(wisp, "WispSteering").AddComponent<Light>();
            Prefab("SnowyOwl", "OwlSteering", "ActionsTaken");
            // The work-allocation dialog's rows: a tool icon, and a Kin's row (name, tool belt, a tick box for each work type).
            ToolIcon = Prefab("ToolIcon");
            Make.Child(ToolIcon, "Image").AddComponent<Image>();
            Make.Text(ToolIcon, "Quantity");
            KinAllocation = Prefab("KinAllocation");
            Make.Text(KinAllocation, "KinName");
            Make.Child(KinAllocation, "Toolbelt");
            foreach (var work in new[] { "Crops", "Hunting", "Shearing", "Milking", "Mining", "Crafting", "Logging", "Cooking", "Shepherding", "Collecting", "Research" })
            {
                var box = Make.Child(KinAllocation, "Tickbox" + work);
                box.AddComponent<Image>();
                Make.Text(box, "SkillRating");
                Make.Toggle(box, "Toggle");
            }
            // A button of the object context menu (ContextButton, InactiveButton): its tooltip, label and accent.
            ContextMenuButton = Prefab("ContextMenuButton", "TooltipTrigger");
            ContextMenuButton.AddComponent<Image>();
            ContextMenuButton.AddComponent<Button>();
            Make.Text(ContextMenuButton, "Text");
            Make.Child(ContextMenuButton, "Accent");
            Row = Prefab("Label");
            Make.Text(Row, "Text");

            SaveEntry = Prefab("SaveEntry");
            Make.Text(SaveEntry, "SaveNameFile");
            Make.Button(SaveEntry, "DeleteButton");
            OkCancelDialog = Prefab("OkCancelDialog");
            Make.Text(OkCancelDialog, "Text");
            Make.Button(OkCancelDialog, "OkButton");
            Make.Button(OkCancelDialog, "CancelButton");

            // The objects the object database lists: one prefab for each placeable block, with its details and recipe.
            Teleporter = ObjectPrefab("Teleporter", "Teleporter", "Teleporter", null);
            // The Teleporter is built like an object but left out of Objects, so the object
            // database never lists it.
            Objects.Remove(Teleporter);
            Wiring.Set(Make.Get(Teleporter, "EntityVolume"), "impathable", false); // the new Kin stand in it: it must not wall them in
            foreach (var def in blocks.ToList())
            {
                var itemType = def.ItemType.ToString();
                var name = def.Name;
                var category = def.Category;
                // the white fence's models share its group: where fences meet, ConnectedBlocksProcessor swaps in the unplaceable ones
                var fence = name.StartsWith("FenceWhite");
                // Only Placeable and Constructable blocks, plus every white-fence piece, get a
                // prefab.
                if (itemType != "Placeable" && itemType != "Constructable" && !fence) continue;
                var go = ObjectPrefab(name, category, fence ? "FenceWhite" : category, "Wood");
                // Only a fence piece can reach here as an Item, so those pieces cannot be placed
                // by hand.
                if (itemType == "Item") Wiring.Set(Make.Get(go, "ObjectDetails"), "PlacementStyles", new[] { Assets.Code.Objects.PlacementStyle.NotPlaceable });
            }
            // each tool with the skill it is used for (the work-allocation matrix hands tools out by it)
            foreach (var pair in new[] { "Axe Logging", "Hammer Crafting", "Hoe Farming", "Shears Farming", "Bucket Farming", "Pick Mining" }.Select(p => p.Split(' ')))
            {
                var tool = pair[0];
                var go = Prefab("Tools/" + tool, "Tool", "ObjectDetails");
                go.name = tool;
                Wiring.Set(Make.Get(go, "Tool"), "toolName", tool);
                Wiring.Set(Make.Get(go, "Tool"), "itemID", Blocks.CreateBlock(tool)); // CommandQueue finds the model in use by it
                Wiring.Set(Make.Get(go, "Tool"), "skillRequirements", new[] { new Assets.Code.Commands.Skills.Skill((Assets.Code.Commands.Skills.SkillName)System.Enum.Parse(typeof(Assets.Code.Commands.Skills.SkillName), pair[1]), 0) });
                Wiring.Set(Make.Get(go, "ObjectDetails"), "objectName", tool);
                Tools.Add(go);
            }

            var objectManager = (UnityEngine.Object)typeof(ScriptableObject).GetMethod("CreateInstance", Type.EmptyTypes).MakeGenericMethod(Make.T("ObjectManager")).Invoke(null, null);
            Wiring.Set(objectManager, "blockManager", blocks);
            Wiring.Set(objectManager, "objects", Objects);
            Asset(objectManager);

            // GrassPlotter's tuft: a "Grass" model under its root.
            Grass = Prefab("Decorations/Grass");
            Make.Child(Grass, "Grass");

            UiPrefabs.MakeAll();
            BuildAssets.MakeAll();
            // NatureAssets looks up "PoultryCoop2" and "Apiary" in Objects, so those must already
            // be made.
            NatureAssets.MakeAll();
            ObjectAssets.MakeAll();
            EnergyAssets.MakeAll();
            // An object saves its details, the components written to be saved (the baby in a cot, a battery's charge, a
            // queue...) and, as a Kin, its actions (the research under way at a desk).
            foreach (var go in Objects)
            {
                var persistence = Make.Get(go, "PersistenceItems");
                if (persistence == null) continue; // a crafted item (a meal, steel) is never placed
                Wiring.Set(persistence, "IncludeActions", true);
                Wiring.Set(persistence, "Components", new[] { "ObjectDetails", "Burden", "Bed", "CotController", "CraftingManager", "ResearchDesk", "EnergyStorage", "EnergyProducer" }
                    .Select(c => Make.Get(go, c)).Where(c => c != null).ToArray());
            }
            // Voxels exists only after NatureAssets.MakeAll; registered earlier, it would be null.
            Asset(NatureAssets.Voxels);
            // UiPrefabs.Marker is made by UiPrefabs.MakeAll above.
            Wiring.Set(Make.Get(Kin, "NotifyIcon"), "_imagePrefab", UiPrefabs.Marker);
            Wiring.FillPrefabs(made.Keys, placeholders, shared);
            KinAssets.Unfill(Kin);
            ObjectAssets.Unfill();
            ZoneAssets.Unfill();
            // The indexer lets a prefab path overwrite an earlier entry, where Add would throw.
            foreach (var pair in made) resources[pair.Value] = pair.Key;
            resources["host/PrefabPlaceholders"] = placeholders;
            foreach (var pair in resources) UnityPlayer.RegisterResource(pair.Key, pair.Value);
            // The prefabs become active last, after all wiring and registration, so nothing woke
            // while they were being built.
            foreach (var go in made.Keys) go.SetActive(true);
        }

        /// <summary>The nutrition table of the FoodRegister: every block of category Food, its meal type and value.</summary>
        public static void FillFoods(Assets.Code.Utility.FoodDatabase foods)
        {
            var meals = new Dictionary<string, Assets.Code.Plants.MealType>
            {
                { "Milk", Assets.Code.Plants.MealType.Ingredient }, { "Chicken Egg", Assets.Code.Plants.MealType.Ingredient },
                { "Corn", Assets.Code.Plants.MealType.Ingredient }, { "Sugarcane", Assets.Code.Plants.MealType.Ingredient },
                { "Chicken Meat", Assets.Code.Plants.MealType.Ingredient }, { "Sheep Meat", Assets.Code.Plants.MealType.Ingredient },
                { "Cow Meat", Assets.Code.Plants.MealType.Ingredient }, { "Roast Chicken", Assets.Code.Plants.MealType.Basic },
                { "Pancake", Assets.Code.Plants.MealType.Basic }, { "ChickenPotPie", Assets.Code.Plants.MealType.Gourmet },
                { "ShepherdsPie", Assets.Code.Plants.MealType.Gourmet },
            };
            var values = new Dictionary<Assets.Code.Plants.MealType, float>
            {
                { Assets.Code.Plants.MealType.Raw, 25f }, { Assets.Code.Plants.MealType.Ingredient, 10f },
                { Assets.Code.Plants.MealType.Basic, 60f }, { Assets.Code.Plants.MealType.Gourmet, 100f },
            };
            // The table is rebuilt from scratch on each call.
            foods.Clear();
            foreach (var def in Blocks.GetBlocksOfCategory("Food"))
            {
                Assets.Code.Plants.MealType meal;
                // A food block not listed above counts as Raw, worth 25.
                if (!meals.TryGetValue(def.Name, out meal)) meal = Assets.Code.Plants.MealType.Raw;
                var block = new Block(def.BlockID);
                // For example, Pancake is Basic, worth 60; Milk is an Ingredient, worth 10.
                foods[block] = new Assets.Code.Plants.FoodDefinition { block = block, nV = values[meal], mealType = meal };
            }
        }

        static GameObject ObjectPrefab(string name, string type, string group, string material)
        {
            var go = Prefab(name, "Identifier", "PersistenceItems", "ObjectDetails", "EntityVolume");
            // An object stands on its block (its position is the block's corner), on the layer the game picks objects on.
            go.AddComponent<BoxCollider>().center = Vector3.one * 0.5f;
            go.layer = LayerMask.NameToLayer("Object");
            // Its tag, as the game reads it: a gate stops animals as a door does, a coop is where eggs are collected, the rest by kind.
            go.tag = name.StartsWith("Gate") ? "Door" : name == "PoultryCoop2" ? "Coop" : name == "ResearchDesk" ? "ResearchDesk" : type;
            var rotation = new GameObject("RotationPoint");
            rotation.transform.SetParent(go.transform, false);
            rotation.AddComponent<MeshFilter>();
            rotation.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            Identify(go, name);
            var details = Make.Get(go, "ObjectDetails");
            Wiring.Set(details, "objectName", name);
            Wiring.Set(details, "friendlyName", name);
            Wiring.Set(details, "description", name);
            Wiring.Set(details, "objectType", type);
            Wiring.Set(details, "ObjectGroup", group);
            var requirement = Make.T("ResourceRequirement");
            // A recipe holds one requirement built from the material, or none when material is
            // null.
            var recipe = Array.CreateInstance(requirement, material == null ? 0 : 1);
            if (material != null) recipe.SetValue(Activator.CreateInstance(requirement, material, false, 2), 0);
            Wiring.Set(details, "recipe", recipe);
            Wiring.Set(Make.Get(go, "PersistenceItems"), "Components", new[] { details });
            Objects.Add(go);
            return go;
        }

        /// <summary>A prefab's Identifier: its instances get a new ID when they wake (Identifier.Awake).</summary>
        static void Identify(GameObject prefab, string prefabID)
        {
            var identifier = Make.Get(prefab, "Identifier");
            Wiring.Set(identifier, "IsPrefab", true);
            Wiring.Set(identifier, "PrefabID", prefabID);
            var persist = Make.Get(prefab, "PersistenceItems");
            // Components is reset to empty, so any prefab with its own save list must set it after
            // Identify.
            if (persist != null) Wiring.Set(persist, "Components", new Component[0]);
        }

        static object Enum(Component c, string field, string value)
        {
            var f = c.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            return System.Enum.Parse(f.FieldType, value);
        }
    }
}
