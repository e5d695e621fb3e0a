using System;
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Behaviour;
using Assets.Code.Commands;
using Assets.Code.Objects;
using Assets.Code.Pathfinding;
using Assets.Code.Plants;
using Assets.Code.Utility;
using Host;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Game.Tests.Animals
{
    /// <summary>The game's animals: the host's prefabs, and variants of them (young, other kinds) made the same way.</summary>
    public static class Herd
    {
        /// <summary>An animal of the host's (Cow, Sheep, Chicken, Wolf) placed in the world as AnimalManager spawns one.</summary>
        public static GameObject Spawn(string type, Coordinate at)
        {
            return Spawn(Resources.Load<GameObject>("Animals/" + type), at);
        }

        /// <summary>A variant: an animal prefab with what its users look up on it, plus the given extras.</summary>
        public static GameObject Prefab(string type, bool adult = true, Gender gender = Gender.Female, params Type[] extras)
        {
            var go = new GameObject(type);
            // Inactive while components are added and wired, so their Awake and OnEnable run only
            // once the wiring is done.
            go.SetActive(false);
            go.AddComponent<BoxCollider>();
            // A child named "Mouth", present on every variant.
            new GameObject("Mouth").transform.SetParent(go.transform, false);
            var components = new[] { typeof(AnimalInfo), typeof(ActionsTaken), typeof(WaypointManager), typeof(PathValidator), typeof(CharacterSteering),
                typeof(Pathfinder), typeof(RandomMovement), typeof(CommandQueue), typeof(ContextActions) }.Concat(extras)
                .Select(t => go.AddComponent(t)).ToList();
            var info = go.GetComponent<AnimalInfo>();
            Wiring.Set(info, "animalType", type);
            Wiring.Set(info, "animalName", type);
            Wiring.Set(info, "friendlyName", type);
            Wiring.Set(info, "adult", adult);
            Wiring.Set(info, "gender", gender);
            // Every variant gives 2 of "<type> Meat" when killed.
            Wiring.Set(info, "meatYield", new Yield { blockName = type + " Meat", qty = 2 });
            components.ForEach(c => Wiring.FillObject(c, components));
            // Registered under "tests/" so the variant can be loaded by name like the host's
            // prefabs.
            UnityPlayer.RegisterResource("tests/" + type, go);
            go.SetActive(true);
            return go;
        }

        /// <summary>An animal placed in the world as AnimalManager spawns one.</summary>
        public static GameObject Spawn(GameObject prefab, Coordinate at)
        {
            var go = Object.Instantiate(prefab);
            go.transform.position = at.ToVector3();
            Engine.ObjectTracker.TrackObject(go);
            // One frame so the copy has started before the caller uses it.
            UnityPlayer.Frame();
            return go;
        }
    }
}
