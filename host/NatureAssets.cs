using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assets.Code.Game;
using Assets.Code.Plants;
using Assets.Code.TerrainGeneration;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The living world's assets: the plants of each biome (trees the Kin chop, fruit trees and vegetables they
    /// harvest, flowers, shrubs) with their growth stages, the farm animals AnimalManager spawns and the predator
    /// PredatorSpawner sends, and the voxel model of the trees (the wood ChopAction takes out). Art is blank.
    /// </summary>
    public static class NatureAssets
    {
        /// <summary>
        /// Wire looks up each biome's plant names here, so every name in biomePlants must be made
        /// by MakeAll under exactly that name, or First throws.
        /// </summary>
        public static readonly List<GameObject> Plants = new List<GameObject>();
        /// <summary>The plants' growth-stage models: a save writes the model a plant shows, and a load makes it again from its prefab.</summary>
        public static readonly List<GameObject> Stages = new List<GameObject>();
        public static readonly List<GameObject> Animals = new List<GameObject>();
        public static GameObject Predator;
        public static ScriptableObject Voxels;

        static readonly Dictionary<Biome, string[]> biomePlants = new Dictionary<Biome, string[]>
        {
            { Biome.Meadow, new[] { "Oak Tree", "Apple Tree", "Pear Tree", "Carrot", "Potato", "Lettuce", "Tomato", "Corn", "Daisy", "Poppy", "Bush" } },
            { Biome.Forest, new[] { "Oak Tree", "Apple Tree", "Pear Tree", "Pine Tree", "Potato", "Lettuce", "Daisy", "Bush" } },
            { Biome.Desert, new[] { "Sugarcane", "Cactus" } },
            { Biome.Tundra, new[] { "Pine Tree", "Bush" } },
        };

        /// <summary>Made in Prefabs.MakeAll, before the prefabs are wired and registered.</summary>
        public static void MakeAll()
        {
            // Reflection calls the parameterless generic CreateInstance<T>(), because the type is
            // known only by name. Type.EmptyTypes selects that overload over CreateInstance(Type)
            // and CreateInstance(string).
            Voxels = (ScriptableObject)typeof(ScriptableObject).GetMethod("CreateInstance", Type.EmptyTypes).MakeGenericMethod(Make.T("VoxelCache")).Invoke(null, null);
            var item = Activator.CreateInstance(Make.T("DataItem"));
            Wiring.Set(item, "Name", "Tree");
            Wiring.Set(item, "Data", TreeModel());
            // The list is built as List<DataItem> by reflection because the field needs that exact
            // list type. Its one entry, "Tree", is the asset each tree stage's Remesher names.
            var items = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(item.GetType()));
            items.Add(item);
            Wiring.Set(Voxels, "data", items);

            Tree("Oak Tree", "Oak");
            Tree("Pine Tree", "Pine");
            FruitTree("Apple Tree", "Oak", "Apple");
            FruitTree("Pear Tree", "Oak", "Pear");
            foreach (var crop in new[] { "Carrot", "Potato", "Lettuce", "Tomato", "Corn", "Sugarcane" })
                Crop(crop);
            foreach (var flower in new[] { "Daisy", "Poppy" })
                Plant(flower, PlantType.Flower, 60f, null, null, Stage(flower, 0));
            foreach (var shrub in new[] { "Bush", "Cactus" })
                Plant(shrub, PlantType.Shrub, 60f, null, null, Stage(shrub, 0));

            var cow = Animal("Cow", "Milk", "MilkAction");
            Wiring.Set(Make.Get(cow, "Milk"), "milkAction", Make.Get(cow, "MilkAction"));
            var sheep = Animal("Sheep", "Wool", "ShearAction");
            var torso = Make.Child(sheep, "Sheep Torso");
            Make.Child(torso, "Meshes");
            var wool = Make.Get(sheep, "Wool");
            Wiring.Set(wool, "shearAction", Make.Get(sheep, "ShearAction"));
            Wiring.Set(wool, "hasWool", true);
            Wiring.Set(wool, "woolTorsoPrefab", Prefabs.Prefab("Animals/WoolTorso"));
            Wiring.Set(wool, "shavedTorsoPrefab", Prefabs.Prefab("Animals/ShavedTorso"));
            Wiring.Set(wool, "shavedScale", Vector3.one);
            var chicken = Animal("Chicken", "EggLayer");
            var eggs = Make.Get(chicken, "EggLayer");
            Wiring.Set(eggs, "LayEggsSeconds", 300f);
            Wiring.Set(eggs, "CoopMaxDistance", 32f);

            // Each farm animal's kind: the female (above, with her produce) breeds with a male of her kind; their
            // young grows into an adult of its gender.
            foreach (var kind in new[] { "Cow Calf", "Sheep Lamb", "Chicken Chick" }.Select(k => k.Split(' ')))
            {
                // The female is the first animal of that name, made by Animal above. The variants
                // made here are appended to Animals as "Cow Male", "Cow Calf" and so on.
                var female = Animals.First(a => a.name == kind[0]);
                Wiring.Set(Make.Get(female, "AnimalInfo"), "gender", Assets.Code.Attributes.Gender.Female);
                var male = Variant(kind[0], "Male");
                Wiring.Set(Make.Get(male, "AnimalInfo"), "gender", Assets.Code.Attributes.Gender.Male);
                var young = Variant(kind[0], kind[1]);
                // A young animal is not adult, so Wire leaves it out of the animals AnimalManager
                // spawns. The male stays adult and is spawned.
                Wiring.Set(Make.Get(young, "AnimalInfo"), "adult", false);
                Wiring.Set(Make.Get(young, "AnimalInfo"), "femaleAdultPrefab", female);
                Wiring.Set(Make.Get(young, "AnimalInfo"), "maleAdultPrefab", male);
                foreach (var parent in new[] { female, male })
                    Wiring.Set(Make.Get(parent, "AnimalBreedingController"), "youngPrefab", young);
            }

            // The poultry coop: the chickens' eggs go into its store, and a Kin collects them (tagged as the zones look coops up).
            Coop(Prefabs.Objects.First(o => o.name == "PoultryCoop2"), "Egg");

            // The apiary: a hive whose bees' honey goes into its store (a coop of honey), collected as the eggs are.
            var apiary = Prefabs.Objects.First(o => o.name == "Apiary");
            Coop(apiary, "Honey");
            // A hive in the apiary gets no CarryAction; only the wild hives on trees can be
            // carried.
            var kept = Make.Get(Hive(apiary, true), "Beehive");
            Wiring.Set(kept, "_inApiary", true);
            Wiring.Set(kept, "_beehiveExists", true);
            // The bees a hive sends out by day.
            foreach (var bee in new[] { "Bee1", "Bee2" })
                Prefabs.Prefab(bee, "BeeSteering");

            // The wolf is made last and taken out of Animals. Its prey are then every farm animal
            // and variant made above, and the AnimalManager never spawns it. Beehives never enter
            // Animals.
            Predator = Animal("Wolf", "Predator");
            Animals.Remove(Predator);
            Wiring.Set(Make.Get(Predator, "Predator"), "_prey", Animals.ToArray());
            Wiring.Set(Make.Get(Predator, "Predator"), "_seekSpeed", 2);
        }

        /// <summary>The scene's side (MainScene.Build): each biome's plants, the managers' animals and predators.</summary>
        public static void Wire(GameObject biomes, GameObject animalManager, GameObject predatorSpawner)
        {
            // Inactive biomes are included too. A biome with no entry in biomePlants throws
            // KeyNotFoundException.
            foreach (var biome in biomes.GetComponentsInChildren<BiomeTerrain>(true))
                biome.Plants = biomePlants[biome.Biome].Select(n => Plants.First(p => p.name == n)).ToArray();
            Wiring.Set(Make.Get(animalManager, "AnimalManager"), "animalPrefabs", Animals.Where(a => Wiring.Get<bool>(Make.Get(a, "AnimalInfo"), "adult")).ToArray());
            Wiring.Set(Make.Get(predatorSpawner, "PredatorSpawner"), "_prefabs", new[] { Predator });
        }

        /// <summary>An object whose store fills with eggs or honey, collected by a zone's Kin (tagged as the zones look coops up).</summary>
        static void Coop(GameObject coop, string collects)
        {
            coop.tag = "Coop";
            Make.Add(coop, "Burden", "ContextActions", "InventoryController");
            var store = Make.Get(coop, "InventoryController");
            Wiring.Set(store, "burden", Make.Get(coop, "Burden"));
            Wiring.Set(store, "contextActions", Make.Get(coop, "ContextActions"));
            // collects must name a CollectionType member exactly; otherwise Enum.Parse throws.
            Wiring.Set(store, "collectionType", Enum.Parse(Make.T("CollectionType"), collects));
            // Only the details and the Burden are saved: the collected eggs or honey live in the
            // Burden.
            Wiring.Set(Make.Get(coop, "PersistenceItems"), "Components", new[] { Make.Get(coop, "ObjectDetails"), Make.Get(coop, "Burden") });
        }

        /// <summary>A beehive: it sends out bees by day, makes honey for the nearest apiary, and a shepherd may carry it.</summary>
        static GameObject Hive(GameObject holder, bool inApiary)
        {
            var hive = Make.Child(holder, "Beehive", inApiary ? new[] { "Beehive", "AnimalInfo", "HoneyProducer" } : new[] { "Beehive", "AnimalInfo", "HoneyProducer", "CarryAction" });
            var info = Make.Get(hive, "AnimalInfo");
            foreach (var field in new[] { "animalType", "animalName", "friendlyName" }) Wiring.Set(info, field, "Beehive");
            Wiring.Set(info, "adult", true);
            Wiring.Set(Make.Get(hive, "HoneyProducer"), "_productionSeconds", 60f);
            Wiring.Set(Make.Get(hive, "HoneyProducer"), "_apiaryMaxDistance", 32f);
            return hive;
        }

        static Plant Tree(string name, string wood, PlantType type = PlantType.Tree)
        {
            // Three stages, the last one grown; every stage of a tree can be chopped.
            var stages = Enumerable.Range(0, 3).Select(i => Stage(name, i, "ChopAction", "Remesher")).ToArray();
            foreach (var stage in stages) Wiring.Set(Make.Get(stage, "Remesher"), "qubicleAsset", "Tree");
            // The hive hangs only on the grown stage. It is added after Stage, so "Meshes" stays
            // child 0.
            Hive(stages.Last(), false); // now and then a wild beehive hangs in a grown tree
            // A tree takes 600 seconds to grow; a crop takes 120 and a flower or shrub 60.
            var plant = Plant(name, type, 600f, null, null, stages);
            Wiring.Set(plant, "woodTypePrefix", wood);
            return plant;
        }

        /// <summary>
        /// A tree whose grown model carries its fruit (a "Fruit" child holding a model of each fruit, the tree's shown),
        /// harvested for food. BiomePlanter picks one of two fruit trees.
        /// </summary>
        static void FruitTree(string name, string wood, string fruit)
        {
            var plant = Tree(name, wood, PlantType.FruitTree);
            var grown = plant.PlantStages.Last();
            Make.Add(grown, "HarvestAction");
            // Actions runs again so the actions array also holds the HarvestAction, which was
            // added after Stage first filled the array with ChopAction.
            Actions(grown);
            var fruits = Make.Child(grown, "Fruit");
            // Every fruit tree gets both fruit models; fruitName decides which one shows.
            foreach (var model in new[] { "Apple", "Pear" }) Make.Child(fruits, model);
            plant.fruitName = fruit;
            plant.FoodYield = new Yield { blockName = fruit, qty = 3 };
        }

        static void Crop(string name)
        {
            var stages = Enumerable.Range(0, 3).Select(i => Stage(name, i)).ToArray();
            // Crop stages are made with no components, so Stage gave them no actions. Only the
            // grown stage gets HarvestAction and a menu.
            Make.Add(stages.Last(), "HarvestAction");
            Actions(stages.Last());
            // One harvest gives 4 of the crop and 2 "<crop> Seed".
            Plant(name, PlantType.Vegetable, 120f, new Yield { blockName = name, qty = 4 }, new Yield { blockName = name + " Seed", qty = 2 }, stages);
        }

        /// <summary>A growth stage's model: its "Meshes" first (ChopAction takes wood from child 0), a collider to pick it by.</summary>
        static GameObject Stage(string plant, int stage, params string[] components)
        {
            // The path is the prefab's Resources path and its name; its PrefabID drops the
            // "Plants/" prefix.
            var go = Prefabs.Prefab("Plants/" + plant + " Stage " + stage, new[] { "Identifier", "PersistenceItems" }.Concat(components).ToArray());
            go.AddComponent<BoxCollider>().center = Vector3.one * 0.5f;
            go.tag = components.Contains("ChopAction") ? "Tree" : "Vegetable"; // a box drag picks by tag; the video options find vegetables by it
            Identify(go, plant + " Stage " + stage);
            Stages.Add(go);
            // "Meshes" must be the first child; Beehive and Fruit children are added later.
            Make.Child(go, "Meshes");
            if (components.Length > 0) Actions(go);
            return go;
        }

        /// <summary>The context actions of a stage: the actions on it.</summary>
        static void Actions(GameObject stage)
        {
            Make.Add(stage, "ContextActions");
            // The array is typed BaseAction[] because the field is; a Component[] would not be
            // assignable.
            var actions = stage.GetComponents<Component>().Where(c => Make.T("BaseAction").IsInstanceOfType(c)).ToArray();
            var array = Array.CreateInstance(Make.T("BaseAction"), actions.Length);
            Array.Copy(actions, array, actions.Length);
            Wiring.Set(Make.Get(stage, "ContextActions"), "actions", array);
        }

        static Plant Plant(string name, PlantType type, float secondsToGrow, Yield food, Yield seed, params GameObject[] stages)
        {
            var go = Prefabs.Prefab("Plants/" + name, "Identifier", "PersistenceItems", "Plant");
            go.name = name;
            var plant = go.GetComponent<Plant>();
            plant.PlantName = name;
            plant.PlantType = type;
            plant.PlantStages = stages;
            plant.SecondsToGrow = secondsToGrow;
            plant.FoodYield = food;
            plant.SeedYield = seed;
            Identify(go, name, plant);
            Plants.Add(go);
            return plant;
        }

        /// <summary>An animal: what its users look up on it (info, walking, grazing, work queue, context actions, a mouth).</summary>
        static GameObject Animal(string type, params string[] extras)
        {
            return Animal(type, type, extras);
        }

        /// <summary>A variant of a kind of animal (its male, its young) under its own name.</summary>
        static GameObject Variant(string type, string variant)
        {
            // A variant has no extras, so it has no produce, and it saves only its AnimalInfo.
            return Animal(type, type + " " + variant, new string[0]);
        }

        static GameObject Animal(string type, string name, string[] extras)
        {
            // A predator roams and hunts on its own; the farm animals wander and graze.
            var idle = extras.Contains("Predator") ? new string[0] : new[] { "RandomMovement", "RandomEat", "KillAnimalAction", "HerdAction" };
            var go = Prefabs.Prefab("Animals/" + name, new[] { "Identifier", "PersistenceItems", "AnimalInfo", "ActionsTaken", "WaypointManager", "PathValidator",
                "CharacterSteering", "Pathfinder", "CommandQueue", "ContextActions" }.Concat(idle).Concat(extras).ToArray());
            go.name = name;
            if (idle.Length > 0) Make.Add(go, "AnimalBreedingController");
            go.tag = "Animal";
            go.AddComponent<BoxCollider>().center = Vector3.one * 0.5f;
            go.AddComponent<AudioSource>();
            Make.Add(go, "AnimalSoundController"); // now and then its "<type>Talk" sound
            // A farm animal's context menu: Hunt and Shepherd (milking and shearing come and go with the produce).
            var offered = Array.CreateInstance(Make.T("BaseAction"), idle.Length / 2);
            for (int i = 0; i < offered.Length; i++) offered.SetValue(Make.Get(go, idle[2 + i]), i);
            Wiring.Set(Make.Get(go, "ContextActions"), "actions", offered);
            Make.Child(go, "Mouth");
            Make.Child(go, "RotationPoint");
            var info = Make.Get(go, "AnimalInfo");
            Wiring.Set(info, "animalType", type);
            Wiring.Set(info, "animalName", type);
            Wiring.Set(info, "friendlyName", type);
            Wiring.Set(info, "adult", true);
            Wiring.Set(info, "meatYield", new Yield { blockName = type + " Meat", qty = 2 });
            // Saved: AnimalInfo plus the component of the first extra only (Milk, Wool, EggLayer
            // or Predator). The cow's MilkAction is not saved.
            Identify(go, name, new[] { info }.Concat(extras.Take(1).Select(e => Make.Get(go, e))).ToArray());
            Animals.Add(go);
            return go;
        }

        static void Identify(GameObject prefab, string prefabID, params Component[] persisted)
        {
            var identifier = Make.Get(prefab, "Identifier");
            Wiring.Set(identifier, "IsPrefab", true);
            Wiring.Set(identifier, "PrefabID", prefabID);
            Wiring.Set(Make.Get(prefab, "PersistenceItems"), "Components", persisted);
        }

        /// <summary>
        /// A small tree in Qubicle's binary format, as the game's VoxelCache holds it: a trunk of ChopAction's wood
        /// colour (four blocks) under a crown of leaves.
        /// </summary>
        static byte[] TreeModel()
        {
            // A 3 × 6 × 3 grid gives 54 voxels.
            const int sx = 3, sy = 6, sz = 3;
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            foreach (var header in new uint[] { 257, 0, 1, 0, 1, 1 }) w.Write(header); // version, RGBA, right-handed, uncompressed, mask, one matrix
            // This is the name's length byte; it must equal the four characters of "Tree" written
            // next.
            w.Write((byte)4);
            w.Write("Tree".ToCharArray());
            foreach (var size in new[] { sx, sy, sz }) w.Write((uint)size);
            foreach (var at in new[] { 0, 0, 0 }) w.Write(at);
            const uint wood = 0xFF000000 | (69u << 16) | (98u << 8) | 108u;
            const uint leaves = 0xFF000000 | (40u << 16) | (140u << 8) | 50u;
            // x changes fastest, then y, then z. The trunk is x = 1, z = 1, y = 0 to 3: four
            // blocks. Leaves fill the other 26 cells of y = 3 to 5 (27 minus the trunk cell at y =
            // 3). A zero is an empty cell.
            for (int z = 0; z < sz; z++)
                for (int y = 0; y < sy; y++)
                    for (int x = 0; x < sx; x++)
                        w.Write(x == 1 && z == 1 && y < 4 ? wood : y >= 3 ? leaves : 0u);
            return stream.ToArray();
        }
    }
}
