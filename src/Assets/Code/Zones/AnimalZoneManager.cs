/*
 * Marks a rectangular zone of the world where one assigned worker carries out animal jobs, and
 * keeps every live zone in a static set. When the zone has a range, it places a selection rect and
 * a box collider one unit above the zone. Hovering over the collider fades the highlight in and
 * out, and a right-click opens the management UI. A looping coroutine runs each job the UI has
 * switched on, in a fixed order: shepherding (which also moves assigned beehives), collecting from
 * coops, milking, shearing and hunting. Each job keeps one current command or action, restricted
 * to the assignee and handed to the global work allocator. The job re-adds that command if the
 * allocator has lost it and clears it once it has finished. Reassigning the worker moves pending
 * work over, while unassigning the worker or destroying the zone removes it.
 */
using Assets.Code.Animals;
using Assets.Code.Attributes;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Persistence;
using Assets.Code.UI;
using Assets.Code.UI.Selection;
using Assets.Code.UI.ZoneManagement;
using Assets.Code.Objects;
using Assets.Code.Pathfinding;
using Assets.Code.Plants;
using Assets.Code.Utility;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;

namespace Assets.Code.Zones
{
    public class AnimalZoneManager : MonoBehaviour
    {
        /// <summary>
        /// The worker who does this zone's jobs; null means the zone is unassigned, and the
        /// monitoring loop then skips every job.
        /// </summary>
        [SerializeField]
        private GameObject assignee;
        [SerializeField]
        private Assets.Code.Utility.CoordinateRange zoneRange;
        /// <summary>
        /// Components cached from the assignee, set in AssignKin and filled in again after loading
        /// or lazily by CacheAssigneeComponents when still null.
        /// </summary>
        [SerializeField]
        private Pathfinder pathFinder;
        [SerializeField]
        private WaypointManager waypointManager;
        [SerializeField]
        private CommandQueue commandQueue;
        [SerializeField]
        private Health health;
        /// <summary>
        /// Shown by ToggleErrorPanel whenever there is no assignee or the assignee is dead;
        /// excluded from JSON so it comes only from the scene.
        /// </summary>
        [JsonIgnore, SerializeField]
        private GameObject errorPanel;

        [SerializeField]
        private string zoneName;
        /// <summary>
        /// Job switches set from the UI through the Toggle methods and read again on every pass of
        /// MonitorZone, so a change takes effect on the next pass.
        /// </summary>
        [SerializeField]
        private bool shepherding;
        [SerializeField]
        private bool collecting;
        [SerializeField]
        private bool milking;
        [SerializeField]
        private bool shearing;
        [SerializeField]
        private bool hunting;

        /// <summary>
        /// Stops a second MonitorZone loop from being started by OnEnable, LaunchUI or
        /// SetZoneRange; the loop sets it to true when it begins.
        /// </summary>
        private bool monitoring;
        /// <summary>
        /// One shared 0.4 second wait, reused for every pause in the monitoring loop so that no new
        /// wait object is made on each pass.
        /// </summary>
        private WaitForSeconds waiter = new WaitForSeconds(monitorDelay);
        private const float monitorDelay = 0.4f;

        private BoxCollider boxCollider;
        private ImageColourFader imageColourFader;

        /// <summary>
        /// The current command for each job, or null when that job has nothing pending. The command
        /// is cleared when it finishes and replaced when its action has finished.
        /// </summary>
        [SerializeField]
        private Command huntCommand;
        [SerializeField]
        private Command collectCommand;
        [SerializeField]
        private Command milkCommand;
        [SerializeField]
        private Command shearCommand;
        /// <summary>
        /// The carry action on the hive being moved, and the herd action on the animal being
        /// brought back. Both are tracked as actions, not commands, so they can be compared with
        /// the assignee's current command.
        /// </summary>
        [SerializeField]
        private CarryAction carryAction;
        [SerializeField]
        private HerdAction shepherdAction;
        
        /// <summary>
        /// Registry of all live zones, filled in Awake and emptied in OnDestroy.
        /// </summary>
        public static HashSet<AnimalZoneManager> ZoneManagers = new HashSet<AnimalZoneManager>();

        [JsonIgnore]
        public GameObject Assignee
        {
            get { return assignee; }
        }
        public Assets.Code.Utility.CoordinateRange ZoneRange
        {
            get { return zoneRange; }
        }
        public string ZoneName
        {
            get { return zoneName; }
            set { zoneName = value; }
        }

        public bool Shearing { get { return shearing; } }
        public bool Milking { get { return milking; } }
        public bool Collecting { get { return collecting; } }
        public bool Shepherding { get { return shepherding; } }
        public bool Hunting { get { return hunting; } }

        public void ToggleShepherding(bool value)
        {
            shepherding = value;
        }

        public void ToggleCollecting(bool value)
        {
            collecting = value;
        }

        public void ToggleMilking(bool value)
        {
            milking = value;
        }

        public void ToggleShearing(bool value)
        {
            shearing = value;
        }

        public void ToggleHunting(bool value)
        {
            hunting = value;
        }


        #region Behaviours
        private void Awake()
        {
            ZoneManagers.Add(this);
        }

        private void OnDestroy()
        {
            ZoneManagers.Remove(this);
        }

        /// <summary>
        /// Cleared so that the next OnEnable is allowed to start the monitoring loop again.
        /// </summary>
        private void OnDisable()
        {
            monitoring = false;
        }

        private void OnEnable()
        {
            // The collider is rebuilt on every enable. CreateCollider reuses the existing
            // BoxCollider, so components do not pile up.
            CreateCollider();
            // A Zero range means no area has been set yet. Monitoring waits until SetZoneRange
            // supplies one.
            if (!monitoring && zoneRange != Assets.Code.Utility.CoordinateRange.Zero)
                StartCoroutine(MonitorZone());
        }

        /// <summary>
        /// Places the selection rect and collider one unit above the zone's coordinates, the same
        /// Y+1 layer the jobs use when they test for "inside the zone". The collider is one unit
        /// tall and centred half a unit below the rect, so its top face lines up with the rect.
        /// </summary>
        private void CreateCollider()
        {
            Coordinate start = zoneRange.Start;
            Coordinate end = zoneRange.End;
            start.Y++;
            end.Y++;
            var rect = GetComponentInChildren<SelectionRect>(true);
            rect.SetPosition(start, end);
            // Added only once; later calls just resize and move the existing collider.
            if(boxCollider == null)
                boxCollider = gameObject.AddComponent<BoxCollider>();
            boxCollider.center = rect.transform.position - new Vector3(0, 0.5f, 0);
            Vector3 size = zoneRange.Size.ToVector3();
            size.y = 1;
            boxCollider.size = size;

            // Cached here so the mouse handlers below can fade the highlight without looking it up
            // each time.
            imageColourFader = GetComponentInChildren<ImageColourFader>(true);
        }

        private void OnMouseEnter()
        {
            imageColourFader.FadeIn();
        }

        private void OnMouseExit()
        {
            imageColourFader.FadeOut();
        }

        private void OnMouseOver()
        {
            // Mouse button 1 is the right button, so a right-click while the pointer is over the
            // zone collider opens the management UI.
            if (Input.GetMouseButtonDown(1))
            {
                LaunchUI();
            }
        }

        /// <summary>
        /// Loads the UI prefab by resource name, places it under the canvas's UserInterface child
        /// while keeping its local layout, and binds it to this zone. It also starts monitoring if
        /// a range is set and the loop is not already running.
        /// </summary>
        public void LaunchUI()
        {
            Transform parent = Engine.Canvas.FindChild("UserInterface", true);
            GameObject ui = Instantiate<GameObject>(Resources.Load<GameObject>("AnimalZoneManagerUI"));
            ui.transform.SetParent(parent.transform, false);
            ui.GetComponent<AnimalZoneManagerUI>().Init(this);
            if (!monitoring && zoneRange != Assets.Code.Utility.CoordinateRange.Zero)
                StartCoroutine(MonitorZone());
        }
        #endregion



        #region Saving Loading
        /// <summary>
        /// Runs after JSON loading. The assignee may come back without its component references, so
        /// each missing one is fetched from it. The collider and the monitoring loop are then
        /// rebuilt, because neither is saved.
        /// </summary>
        [OnLateDeserialized]
        public void OnLateDeserialize(StreamingContext context)
        {
            if (assignee != null)
            {
                if (pathFinder == null)
                    pathFinder = assignee.GetComponent<Pathfinder>();
                if (waypointManager == null)
                    waypointManager = assignee.GetComponent<WaypointManager>();
                if (commandQueue == null)
                    commandQueue = assignee.GetComponent<CommandQueue>();
                if (health == null)
                    health = assignee.GetComponent<Health>();
            }
            CreateCollider();
            StartCoroutine(MonitorZone());
        }
        #endregion



        #region Zone Management
        /// <summary>
        /// Loops for as long as the coroutine lives, doing nothing until the scene is ready. Each
        /// job coroutine is awaited to the end before the next pause. With an assignee, one pass
        /// includes five 0.4 second waits, so a pass takes at least 2.0 seconds plus any time spent
        /// inside the jobs. The hive job runs only when shepherding is on.
        /// </summary>
        private IEnumerator MonitorZone()
        {
            monitoring = true;
            while (true)
            {
                if (GameManager.SceneReady)
                {
                    ToggleErrorPanel();

                    if (assignee != null)
                    {
                        if(Shepherding)
                        {
                            yield return StartCoroutine(ManageShepherding());
                            yield return StartCoroutine(ManageHives());
                        }
                        yield return waiter;
                        if (Collecting)
                        {
                            yield return StartCoroutine(ManageCollecting());
                        }
                        yield return waiter;
                        if (Milking)
                        {
                            yield return StartCoroutine(ManageMilking());
                        }
                        yield return waiter;
                        if (Shearing)
                        {
                            yield return StartCoroutine(ManageShearing());
                        }
                        yield return waiter;
                        if (Hunting)
                        {
                            yield return StartCoroutine(ManageHunting());
                        }
                    }
                }
                yield return waiter;
            }
        }

        /// <summary>
        /// The short-circuit means health is never read when there is no assignee.
        /// </summary>
        private void ToggleErrorPanel()
        {
            errorPanel.SetActive(assignee == null || health.Status == HealthState.Dead);
        }

        /// <summary>
        /// Has three states. With no live command, it scans the animals and creates a command for
        /// the first one inside the zone. With a finished command, it clears the field. Otherwise
        /// it re-queues the command if the allocator no longer holds it. Any animal in the zone
        /// qualifies, whatever its kind or assigned zone.
        /// </summary>
        private IEnumerator ManageHunting()
        {
            if (huntCommand == null || huntCommand.Action == null || huntCommand.Action.Finished)
            {
                // The animal collection is copied first because the loop yields between entries,
                // and the collection may change while it waits.
                var animals = AnimalInfo.AllAnimals.ToArray();
                foreach (var animalEntry in animals)
                {
                    if (animalEntry.Value != null && animalEntry.Value.gameObject != null)
                    {
                        // Tests the layer one above the zone's coordinates, matching where the
                        // collider and selection rect sit.
                        if (Coordinate.Within(ZoneRange.Start + Coordinate.Up, ZoneRange.End + Coordinate.Up, ExtensionMethods.ToCoordinate(animalEntry.Value.gameObject.transform.position)))
                        {
                            AnimalInfo info = animalEntry.Value;
                            CreateHuntCommand(info.gameObject);
                            break;
                        }
                    }
                    // Yields one frame per animal checked, spreading a long scan over several
                    // frames.
                    yield return null;
                }
            }
            else if(huntCommand.Finished)
            {
                huntCommand = null;
            }
            else if(huntCommand != null && !Engine.WorkAllocator.Commands.Contains(huntCommand))
            {
                Engine.WorkAllocator.AddCommand(huntCommand);
            }
        }

        /// <summary>
        /// Wraps the animal's own KillAnimalAction in a command that only the assignee may take,
        /// and queues it globally.
        /// </summary>
        private void CreateHuntCommand(GameObject animalGO)
        {
            var carry = animalGO.GetComponent<KillAnimalAction>();
            huntCommand = new Command(carry, animalGO);
            huntCommand.AddRestrictedWorker(Assignee);
            Engine.WorkAllocator.AddCommand(huntCommand);
        }

        /// <summary>
        /// Follows the same three states as hunting, but scans objects tagged Coop and picks the
        /// first one in the zone whose Burden holds at least one item. It waits 0.4 seconds per
        /// coop checked, so scanning five coops before a match takes 2 seconds.
        /// </summary>
        private IEnumerator ManageCollecting()
        {
            if (collectCommand == null || collectCommand.Action == null || collectCommand.Action.Finished)
            {
                GameObject[] inventories = GameObject.FindGameObjectsWithTag("Coop");
                foreach (var inv in inventories)
                {
                    if (inv == null || inv.tag == "SelectionChild")
                        continue;
                    if(Coordinate.Within(ZoneRange.Start + Coordinate.Up, ZoneRange.End + Coordinate.Up, ExtensionMethods.ToCoordinate(inv.transform.position)))
                    {
                        if(inv.GetComponent<Burden>().Items > 0)
                        {
                            CreateCollectCommand(inv);
                            break;
                        }
                    }
                    yield return waiter;
                }
            }
            else if(collectCommand.Finished)
            {
                collectCommand = null;
            }
            else if(collectCommand != null && !Engine.WorkAllocator.Commands.Contains(collectCommand))
            {
                Engine.WorkAllocator.AddCommand(collectCommand);
            }
        }

        private void CreateCollectCommand(GameObject coopGO)
        {
            // CreateCollect is called on the coop before its CollectAction is read and wrapped in
            // the command.
            coopGO.GetComponent<InventoryController>().CreateCollect();
            var carry = coopGO.GetComponent<CollectAction>();
            collectCommand = new Command(carry, coopGO);
            collectCommand.AddRestrictedWorker(Assignee);
            Engine.WorkAllocator.AddCommand(collectCommand);
        }

        /// <summary>
        /// Follows the same three states as hunting, but a target must have the key "Cow" and the
        /// name "Cow", stand in the zone, and have a Milk component reporting milk. The first
        /// animal that meets all of these is chosen.
        /// </summary>
        private IEnumerator ManageMilking()
        {
            if (milkCommand == null || milkCommand.Action == null || milkCommand.Action.Finished)
            {
                var animals = AnimalInfo.AllAnimals.ToArray();
                foreach (var animalEntry in animals)
                {
                    if (animalEntry.Key == "Cow" && animalEntry.Value != null && animalEntry.Value.gameObject != null)
                    {
                        if(animalEntry.Value.AnimalName == "Cow")
                        {
                            if (Coordinate.Within(ZoneRange.Start + Coordinate.Up, ZoneRange.End + Coordinate.Up, ExtensionMethods.ToCoordinate(animalEntry.Value.gameObject.transform.position)))
                            {
                                AnimalInfo info = animalEntry.Value;
                                Milk milk = info.GetComponent<Milk>();
                                if (milk != null && milk.HasMilk)
                                {
                                    CreateMilkCommand(info.gameObject);
                                    break;
                                }
                            }
                        }
                    }
                    yield return null;
                }
            }
            else if(milkCommand.Finished)
            {
                milkCommand = null;
            }
            else if(milkCommand != null && !Engine.WorkAllocator.Commands.Contains(milkCommand))
            {
                Engine.WorkAllocator.AddCommand(milkCommand);
            }
        }

        private void CreateMilkCommand(GameObject animalGO)
        {
            var carry = animalGO.GetComponent<MilkAction>();
            milkCommand = new Command(carry, animalGO);
            milkCommand.AddRestrictedWorker(Assignee);
            Engine.WorkAllocator.AddCommand(milkCommand);
        }

        /// <summary>
        /// Follows the same three states, limited to entries keyed "Sheep" that stand in the zone
        /// and have a Wool component reporting wool.
        /// </summary>
        private IEnumerator ManageShearing()
        {
            if (shearCommand == null || shearCommand.Action == null || shearCommand.Action.Finished)
            {
                var animals = AnimalInfo.AllAnimals.ToArray();
                foreach (var animalEntry in animals)
                {
                    if (animalEntry.Key == "Sheep" && animalEntry.Value != null && animalEntry.Value.gameObject != null)
                    {
                        if (Coordinate.Within(ZoneRange.Start + Coordinate.Up, ZoneRange.End + Coordinate.Up, ExtensionMethods.ToCoordinate(animalEntry.Value.gameObject.transform.position)))
                        {
                            AnimalInfo info = animalEntry.Value;
                            Wool wool = info.GetComponent<Wool>();
                            if (wool != null && wool.HasWool)
                            {
                                CreateShearCommand(info.gameObject);
                                break;
                            }
                        }
                    }
                    yield return null;
                }
            }
            else if(shearCommand.Finished)
            {
                shearCommand = null;
            }
            else if (shearCommand != null && !Engine.WorkAllocator.Commands.Contains(shearCommand))
            {
                Engine.WorkAllocator.AddCommand(shearCommand);
            }
        }

        private void CreateShearCommand(GameObject animalGO)
        {
            var carry = animalGO.GetComponent<ShearAction>();
            shearCommand = new Command(carry, animalGO);
            shearCommand.AddRestrictedWorker(Assignee);
            Engine.WorkAllocator.AddCommand(shearCommand);
        }

        /// <summary>
        /// Brings hives assigned to this zone back into it. When idle, and the assignee has no
        /// carry work queued anywhere, it starts a carry of the first assigned hive found outside
        /// the zone. While a carry is underway, it steers the worker into the zone and, once the
        /// hive is inside, drops it and clears the action. It re-queues the carry if the allocator
        /// has lost it.
        /// </summary>
        private IEnumerator ManageHives()
        {
            if (carryAction == null || carryAction.Finished)
            {
                // Checks both the assignee's own queue and the global list, so a second carry is
                // not started while one is already waiting.
                if (AlreadyCarrying() == false)
                {
                    var hives = Beehive.AllHives.ToArray();
                    foreach (var beehive in hives)
                    {
                        if (beehive == null || beehive.gameObject == null)
                            continue;
                        AnimalInfo ai = beehive.gameObject.GetComponent<AnimalInfo>();
                        // Only hives whose AnimalInfo names this zone by its ZoneName are moved.
                        // Renaming the zone therefore changes which hives belong to it.
                        if (ai.AssignedZone == ZoneName)
                        {
                            if (!Coordinate.Within(ZoneRange.Start + Coordinate.Up, ZoneRange.End + Coordinate.Up, ExtensionMethods.ToCoordinate(ai.transform.position)))
                            {
                                CreateCarryCommand(ai.gameObject);
                                break;
                            }
                        }
                        yield return null;
                    }
                }
            }
            else
            {
                CacheAssigneeComponents();
                // Steering happens only while this carry is the worker's current command, so other
                // work the worker is doing is not redirected.
                if (commandQueue.CurrentCommand != null && commandQueue.CurrentCommand.Action != null && commandQueue.CurrentCommand.Action == carryAction)
                {
                    CoordinateRange restrictedZone = ZoneRange;
                    restrictedZone.Start += Coordinate.Up;
                    restrictedZone.End += Coordinate.Up;
                    // Sends the worker into the zone only after the carry has started, when the
                    // worker is not already pathing, and when both the worker's position and its
                    // final waypoint lie outside the zone. This avoids replacing a path that
                    // already leads into the zone.
                    if (!pathFinder.IsPathing && carryAction.Started && !restrictedZone.Contains(ExtensionMethods.ToCoordinate(assignee.transform.position)) && !restrictedZone.Contains(ExtensionMethods.ToCoordinate(waypointManager.FinalDestination)))
                    {
                        Vector3 pos = ZoneRange.Centre;
                        var iterator = new CubicIterator(ZoneRange.Min + Coordinate.Up, ZoneRange.Max + Coordinate.Up);
                        Coordinate centreCoord = pos.ToCoordinate();
                        // Sorts the zone's cells by squared distance from its centre, nearest
                        // first. In a zone spanning x 0 to 4, the cells at x 2 come first, so the
                        // worker heads for the middle and falls back outward when a cell cannot be
                        // reached.
                        Coordinate[] zoneCoords = iterator.OrderBy(c => (centreCoord - c).LengthSquared()).ToArray();
                        foreach (var coord in zoneCoords)
                        {
                            if (pathFinder.IsPathable(coord))
                            {
                                pathFinder.PathTo(coord, false);
                                break;
                            }
                        }
                    }
                    if (carryAction.HiveGO != null)
                    {
                        // Once the carried hive is inside the zone, it is set down at a free cell
                        // and the action is removed from the allocator, reset and cleared, so the
                        // next pass can look for another hive.
                        if(restrictedZone.Contains(carryAction.HiveGO.transform.position.ToCoordinate()))
                        {
                            Vector3 availPos = FindAvailableZonePos();
                            carryAction.EndCarry(availPos);
                            Engine.WorkAllocator.RemoveAction(carryAction);
                            carryAction.Reset();
                            carryAction = null;
                        }
                    }
                }
                if(carryAction != null && !Engine.WorkAllocator.HasAction(carryAction))
                {
                    var work = CreateCarryCommand(carryAction.gameObject);
                    Engine.WorkAllocator.AddCommand(work);
                }
            }
        }

        /// <summary>
        /// Picks a drop cell for a hive. The assignee's own cell is tested first and used if its
        /// terrain is empty and no one has reserved it. After that, the zone's cells (one layer up)
        /// are tried from nearest to farthest from the assignee. If none of the earlier cells pass,
        /// the loop ends holding the farthest zone cell, which is then returned.
        /// </summary>
        private Vector3 FindAvailableZonePos()
        {
            Vector3 vec = assignee.transform.position;
            Coordinate pos = vec.ToCoordinate();
            CoordinateRange shiftedRange = ZoneRange.Shift(Coordinate.Up);
            Coordinate[] positions = shiftedRange.OrderBy(c => (pos - c).LengthSquared()).ToArray();
            int idx = 0;
            do
            {
                if (Engine.TerrainEntity[pos].Empty && !BlockReserve.Instance.IsReserved(pos))
                    break;
                pos = positions[idx];
                idx++;
            } while (idx < positions.Length);
            return pos.ToVector3();
        }

        /// <summary>
        /// Fills in only the references that are still null, so values set by AssignKin are kept.
        /// </summary>
        private void CacheAssigneeComponents()
        {
            if (commandQueue == null)
                commandQueue = assignee.GetComponent<CommandQueue>();
            if (pathFinder == null)
                pathFinder = assignee.GetComponent<Pathfinder>();
            if (waypointManager == null)
                waypointManager = assignee.GetComponent<WaypointManager>();
        }

        /// <summary>
        /// When the hive sits under a Plant, the command targets the plant's first child rather
        /// than the hive, while the hive's own CarryAction is still used. The action is stored in
        /// carryAction so ManageHives can follow it.
        /// </summary>
        private Command CreateCarryCommand(GameObject hiveGO)
        {
            GameObject targetGO = hiveGO;
            Plant plant = hiveGO.GetComponentInParent<Plant>();
            if (plant != null)
                targetGO = plant.transform.GetChild(0).gameObject;
            var carry = hiveGO.GetComponent<CarryAction>();
            Command work = new Command(carry, targetGO);
            work.AddRestrictedWorker(Assignee);
            Engine.WorkAllocator.AddCommand(work);
            carryAction = carry;
            return work;
        }

        /// <summary>
        /// Reports whether the assignee already has any carry work, either in its own queue or as a
        /// global command restricted to it.
        /// </summary>
        private bool AlreadyCarrying()
        {
            if (commandQueue == null)
                commandQueue = assignee.GetComponent<CommandQueue>();

            bool personalCommands = commandQueue.CommandWorkQueue.Any(c => c != null && c.Action != null && c.Action.ActionType == ActionType.Carry);
            if (personalCommands)
                return true;

            bool globalCommands = Engine.WorkAllocator.Commands.Any(c => c != null && c.Action != null && c.Action.ActionType == ActionType.Carry && c.RestrictedWorkers.Contains(assignee));
            if (globalCommands)
                return true;
            return false;
        }
        
        /// <summary>
        /// Brings animals assigned to this zone back into it, in the same way as ManageHives. When
        /// idle, it starts a herd of the first assigned animal standing outside the zone. While
        /// herding, it steers the worker into the zone and finishes once the animal is inside and
        /// the worker is close to it.
        /// </summary>
        private IEnumerator ManageShepherding()
        {
            if(shepherdAction == null || shepherdAction.Finished)
            {
                if(AlreadyShepherding() == false)
                {
                    var animals = AnimalInfo.AllAnimals.ToArray();
                    foreach (var animal in animals)
                    {
                        if (animal.Value != null && animal.Value.gameObject != null)
                        {
                            AnimalInfo animalInfo = animal.Value;
                            if (animalInfo.gameObject == null)
                                continue;
                            if (animalInfo.AssignedZone == ZoneName)
                            {
                                if (!Coordinate.Within(ZoneRange.Start + Coordinate.Up, ZoneRange.End + Coordinate.Up, ExtensionMethods.ToCoordinate(animalInfo.transform.position)))
                                {
                                    CreateShepherdCommand(animalInfo.gameObject);
                                    break;
                                }
                            }
                            // This frame yield sits inside the null check, so entries with missing
                            // objects are skipped without waiting.
                            yield return null;
                        }
                    }
                }
            }
            else
            {
                CacheAssigneeComponents();
                if (commandQueue.CurrentCommand != null && commandQueue.CurrentCommand.Action != null && commandQueue.CurrentCommand.Action == shepherdAction)
                {
                    if(shepherdAction.Started && !pathFinder.IsPathing)
                    {
                        if (!Coordinate.Within(ZoneRange.Start + Coordinate.Up, ZoneRange.End + Coordinate.Up, ExtensionMethods.ToCoordinate(assignee.transform.position)))
                        {
                            if(!Coordinate.Within(ZoneRange.Start + Coordinate.Up, ZoneRange.End + Coordinate.Up, ExtensionMethods.ToCoordinate(waypointManager.FinalDestination)))
                            {
                                Vector3 pos = ZoneRange.Centre;
                                var iterator = new CubicIterator(ZoneRange.Min + Coordinate.Up, ZoneRange.Max + Coordinate.Up);
                                Coordinate cent = pos.ToCoordinate();
                                Coordinate[] pos2 = iterator.OrderBy(c => (cent - c).LengthSquared()).ToArray();
                                foreach (var coord in pos2)
                                {
                                    if (pathFinder.IsPathable(coord))
                                    {
                                        pathFinder.PathTo(coord, true);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // The animal's position is rounded to the cell midpoint before it is tested,
                    // so an animal standing on the zone edge counts as inside.
                    if(Coordinate.Within(ZoneRange.Start + Coordinate.Up, ZoneRange.End + Coordinate.Up, ExtensionMethods.ToCoordinate(shepherdAction.gameObject.transform.position.VectorMidPointRound())))
                    {
                        // A squared distance of at most 3 means within about 1.73 units. For
                        // example, an offset of (1,1,1) gives 3 and counts as close enough to end
                        // the herd.
                        if((assignee.transform.position - shepherdAction.transform.position).sqrMagnitude <= 3f)
                        {
                            Engine.WorkAllocator.RemoveAction(shepherdAction);
                            shepherdAction = null;
                        }
                    }
                }
                // If the allocator has dropped the herd action before it finished, a fresh command
                // is built for the same animal.
                if(shepherdAction != null && !Engine.WorkAllocator.HasAction(shepherdAction))
                {
                    var work = CreateShepherdCommand(shepherdAction.gameObject);
                    Engine.WorkAllocator.AddCommand(work);
                }
            }
        }

        /// <summary>
        /// Works like AlreadyCarrying, but looks for herd work.
        /// </summary>
        private bool AlreadyShepherding()
        {
            if (commandQueue == null)
                commandQueue = assignee.GetComponent<CommandQueue>();

            bool personalCommands = commandQueue.CommandWorkQueue.Any(c => c != null && c.Action != null && c.Action.ActionType == ActionType.Herd);
            if (personalCommands)
                return true;

            bool globalCommands = Engine.WorkAllocator.Commands.Any(c => c != null && c.Action != null && c.Action.ActionType == ActionType.Herd && c.RestrictedWorkers.Contains(assignee));
            if (globalCommands)
                return true;
            return false;
        }

        /// <summary>
        /// Wraps the animal's HerdAction in a command that only the assignee may take, and stores
        /// the action in shepherdAction so ManageShepherding can follow it.
        /// </summary>
        private Command CreateShepherdCommand(GameObject animalGO)
        {
            var carry = animalGO.GetComponent<HerdAction>();
            Command work = new Command(carry, animalGO);
            work.AddRestrictedWorker(Assignee);
            Engine.WorkAllocator.AddCommand(work);
            shepherdAction = carry;
            return work;
        }
        #endregion




        /// <summary>
        /// Moves the zone, rebuilds its collider and starts monitoring if the loop is not running.
        /// Unlike OnEnable, there is no Zero check here.
        /// </summary>
        public void SetZoneRange(Assets.Code.Utility.CoordinateRange range)
        {
            zoneRange = range;
            CreateCollider();
            if (!monitoring)
                StartCoroutine(MonitorZone());
        }

        /// <summary>
        /// ReAssignWork must run before the cached components are replaced, because it removes work
        /// through the old worker's CommandQueue.
        /// </summary>
        public void AssignKin(GameObject kin)
        {
            if (assignee != null)
            {
                ReAssignWork(kin);
            }
            assignee = kin;
            pathFinder = assignee.GetComponent<Pathfinder>();
            waypointManager = assignee.GetComponent<WaypointManager>();
            commandQueue = assignee.GetComponent<CommandQueue>();
            health = assignee.GetComponent<Health>();
        }

        /// <summary>
        /// The collect, hunt, milk and shear commands are taken from the old worker's queue and
        /// opened to the new one. An unfinished herd is removed from the allocator instead, and
        /// ManageShepherding starts a new one on a later pass.
        /// </summary>
        private void ReAssignWork(GameObject newAssignee)
        {
            ReAssignCommand(collectCommand, newAssignee);
            ReAssignCommand(huntCommand, newAssignee);
            ReAssignCommand(milkCommand, newAssignee);
            ReAssignCommand(shearCommand, newAssignee);

            if (shepherdAction != null && !shepherdAction.Finished)
            {
                Engine.WorkAllocator.RemoveAction(shepherdAction);
            }
        }

        /// <summary>
        /// Null commands are skipped. At this point, commandQueue still belongs to the previous
        /// assignee.
        /// </summary>
        private void ReAssignCommand(Command command, GameObject newAssignee)
        {
            if(command != null)
            {
                commandQueue.RemoveWork(command, true);
                command.AddRestrictedWorker(newAssignee);
            }
        }

        /// <summary>
        /// Once the assignee is null, MonitorZone skips every job and the error panel is shown on
        /// its next pass.
        /// </summary>
        public void UnAssignKin()
        {
            RemoveCommands();
            assignee = null;
            pathFinder = null;
        }

        /// <summary>
        /// Commands are removed only when a worker is assigned. Destroying the object then triggers
        /// OnDestroy, which takes the zone out of the registry.
        /// </summary>
        public void DestroyZone()
        {
            if (assignee != null)
                RemoveCommands();
            Destroy(gameObject);
        }

        /// <summary>
        /// The herd action is removed as an action, and each job command is removed as a command.
        /// The hive carry action is not removed here.
        /// </summary>
        private void RemoveCommands()
        {
            if (shepherdAction != null)
            {
                Engine.WorkAllocator.RemoveAction(shepherdAction);
            }
            if(collectCommand != null)
            {
                Engine.WorkAllocator.RemoveCommand(collectCommand, false, true);
            }
            if(huntCommand != null)
            {
                Engine.WorkAllocator.RemoveCommand(huntCommand, false, true);
            }
            if(shearCommand != null)
            {
                Engine.WorkAllocator.RemoveCommand(shearCommand, false, true);
            }
            if(milkCommand != null)
            {
                Engine.WorkAllocator.RemoveCommand(milkCommand, false, true);
            }
        }
    }
}
