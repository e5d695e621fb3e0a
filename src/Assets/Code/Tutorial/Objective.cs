/*
 * Defines the tutorial's objectives, each a description paired with a completion test that is
 * re-evaluated every time IsComplete is read. A static constructor builds one Objective per
 * TutorialObjective value the first time the class is touched, and GetObjective hands them out.
 * The tests query live game state: selected objects, UI children under the Canvas, terrain blocks,
 * plants, the global inventory and placed object instances, plus the KinMoved flag that other code
 * sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.UI;
using UnityEngine;
using Assets.Code.Utility;
using Assets.Code.Library;
using Assets.Code.Plants;

namespace Assets.Code.Tutorial
{
    public class Objective
    {
        private Func<bool> checkCompleted;

        public Objective(string desc, Func<bool> completeFunc)
        {
            Description = desc;
            checkCompleted = completeFunc;
        }

        public string Description { get; private set; }

        /// <summary>
        /// Not cached: every read runs the predicate again against current game state.
        /// </summary>
        public bool IsComplete { get { return checkCompleted(); } }
    }

    public static class ObjectiveDefinitions
    {
        /// <summary>
        /// Filled once by the static constructor and never changed afterwards.
        /// </summary>
        private static Dictionary<TutorialObjective, Objective> objectives;

        /// <summary>
        /// Specific conditions
        /// </summary>
        public static bool KinMoved = false;

        /// <summary>
        /// Resets only KinMoved; every other objective derives its state from the world each time
        /// it is checked.
        /// </summary>
        public static void ResetObjectives()
        {
            KinMoved = false;
        }

        static ObjectiveDefinitions()
        {
            objectives = new Dictionary<TutorialObjective, Objective>();

            // Complete while at least one currently selected object has the tag "Kin".
            objectives.Add(TutorialObjective.SelectKin, new Objective("Select a Kin",
                () => Controls.Instance.selectedGameObjects.Any(s => s.tag == "Kin")));

            objectives.Add(TutorialObjective.MoveKin, new Objective("Order a Kin to Move",
                () => KinMoved));

            objectives.Add(TutorialObjective.LaunchProfile, new Objective("Open a Kin Profile",
                () => {
                    var canvasTrans = GameObject.Find("Canvas").transform;
                    // Scans only the Canvas's direct children and uses activeSelf, so a card
                    // counts if its own flag is on, even when a parent is inactive.
                    foreach (Transform child in canvasTrans)
                    {
                        if (child.gameObject.activeSelf && child.gameObject.name.Contains("KinInfoCard"))
                            return true;
                    }
                    return false;
                }));

            objectives.Add(TutorialObjective.MineDirt, new Objective("Mine Dirt",
                () =>
                {
                    var ret = true;
                    // Passes only if no block in the box from (24,16,57) to (26,16,59) is
                    // non-empty, and stops at the first block that still has something in it.
                    CubicIterator iterator = new CubicIterator(new Coordinate(24, 16, 57), new Coordinate(26, 16, 59));
                    foreach (Coordinate c in iterator)
                    {
                        if (!Engine.TerrainEntity[c].Empty)
                        {
                            ret = false;
                            break;
                        }
                    }
                    return ret;
                }));

            objectives.Add(TutorialObjective.TillSoil, new Objective("Till Soil",
                () =>
                {
                    // Looks up the block ID on each check, then requires every block in the box to
                    // carry exactly that ID.
                    var tillID = Engine.BlockManager.GetDefinition("Tilled Dirt", false).BlockID;

                    var ret = true;
                    CubicIterator iterator = new CubicIterator(new Coordinate(24, 16, 63), new Coordinate(26, 16, 66));
                    foreach (Coordinate c in iterator)
                    {
                        if (Engine.TerrainEntity[c].ID != tillID)
                        {
                            ret = false;
                            break;
                        }
                    }
                    return ret;
                }));

            objectives.Add(TutorialObjective.PlantSeeds, new Objective("Plant Seeds",
                () =>
                {
                    var ret = true;
                    CubicIterator iterator = new CubicIterator(new Coordinate(23, 17, 62), new Coordinate(27, 17, 67));

                    // Fetches all plants once per check rather than once per coordinate.
                    var plants = UnityEngine.Object.FindObjectsOfType<Plant>();
                    foreach (Coordinate c in iterator)
                    {
                        // Each coordinate in the box needs its own Carrot whose position equals
                        // that coordinate; Unity's Vector3 == compares within a small tolerance.
                        if (!plants.Any(p => p != null && p.PlantName == "Carrot" && p.transform.position == c.ToVector3()))
                        {
                            ret = false;
                            break;
                        }
                    }
                    return ret;
                }));

            // Satisfied by any global inventory item whose definition name contains "Bed".
            objectives.Add(TutorialObjective.CraftBed, new Objective("Craft a Bed",
                () => Engine.GlobalInventory.Inventory.Any(i => i.Key.GetDefinition().Name.Contains("Bed"))) );

            // Any object group whose key contains "Bed" and has at least one instance counts,
            // wherever it is placed.
            objectives.Add(TutorialObjective.PlaceBed, new Objective("Place the Bed",
                () => Engine.ObjectManager.ObjectInstances.Any(o => o.Key.Contains("Bed") && o.Value.Count > 0)));

            // Requires a Door instance at exactly (24,17,82); doors placed elsewhere do not count.
            objectives.Add(TutorialObjective.PlaceDoor, new Objective("Place the Door",
                () => Engine.ObjectManager.ObjectInstances.Any(o =>
                    o.Key.Contains("Door") && o.Value.Count > 0 && o.Value.Any(d => d.transform.position == new Vector3(24, 17, 82)))));

            objectives.Add(TutorialObjective.PlaceFence, new Objective("Place Fences",
                () =>
                {
                    // Fences must fill every coordinate from (27,17,84) to (27,17,87) along Z;
                    // ObjectsInLocations performs the check.
                    var temp = Engine.ObjectManager.GetGroupInstances("FenceWhite");
                    CoordinateRange range = new CoordinateRange(new Coordinate(27, 17, 84), new Coordinate(27, 17, 87));
                    return ObjectsInLocations(temp, range);
                }));

            // Same check as the fences, for cables along Z from (27,17,93) to (27,17,106).
            objectives.Add(TutorialObjective.PlaceCables, new Objective("Place Cables",
                () =>
                {
                    var temp = Engine.ObjectManager.GetGroupInstances("ElectricalCable");
                    CoordinateRange range = new CoordinateRange(new Coordinate(27, 17, 93), new Coordinate(27, 17, 106));
                    return ObjectsInLocations(temp, range);
                }));
        }

        /// <summary>
        /// Throws KeyNotFoundException for any TutorialObjective value not registered above.
        /// </summary>
        public static Objective GetObjective(TutorialObjective to)
        {
            return objectives[to];
        }

        /// <summary>
        /// True when every coordinate in the range has at least one object whose position maps to
        /// it; extra objects elsewhere are ignored.
        /// </summary>
        private static bool ObjectsInLocations(IEnumerable<GameObject> objects, CoordinateRange range)
        {
            // Copied to an array once, so the inner All does not re-enumerate the source for each
            // coordinate.
            var tempArray = objects.ToArray();
            var ret = true;
            CubicIterator iterator = new CubicIterator(range);
            foreach (Coordinate c in iterator)
            {
                // A coordinate with no object on it ends the search immediately with false.
                if (tempArray.All(o => o.transform.position.ToCoordinate() != c))
                {
                    ret = false;
                    break;
                }
            }
            return ret;
        }
    }
}
