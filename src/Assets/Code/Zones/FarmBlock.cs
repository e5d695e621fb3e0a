/*
 * Drives one farm tile through a repeating cycle of tilling, planting, harvesting and, for tree
 * plants, chopping, and through a teardown sequence that harvests, chops and restores the ground
 * to dirt. The zone manager runs Process as a coroutine, and each run carries out the work of the
 * current state only. Work is handed out as Command objects on the engine's work allocator, each
 * pairing an action component with a target object and restricted to the assigned farmer or
 * logger. Before creating a command, Process searches the allocator for one of the same action
 * type already aimed at this tile. Finish callbacks destroy the action components and target
 * objects, while Process watches the commands' Finished flags, the plant and the terrain to decide
 * when to move on. The public management methods swap or remove workers and seeds and start the
 * teardown, changing the same command fields that Process reads.
 */
using Assets.Code.BlockData;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Library;
using Assets.Code.Persistence;
using Assets.Code.Plants;
using Assets.Code.Utility;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;

namespace Assets.Code.Zones
{
    [Serializable]
    public class FarmBlock
    {
        /// <summary>
        /// Every persisted field carries both SerializeField and JsonProperty so that Unity's
        /// serializer and Newtonsoft.Json both pick up the private state.
        /// </summary>
        [SerializeField, JsonProperty]
        private FarmBlockState state;
        /// <summary>
        /// Coordinate of the farmed ground block; the plant and its plant-command target sit one
        /// coordinate above it.
        /// </summary>
        [SerializeField, JsonProperty]
        private Coordinate location;
        /// <summary>
        /// Block type used as the seed item; one unit is taken from the global inventory each time
        /// a plant command is created.
        /// </summary>
        [SerializeField, JsonProperty]
        private Block seed;
        [SerializeField, JsonProperty]
        private GameObject farmer;
        [SerializeField, JsonProperty]
        private GameObject logger;
        /// <summary>
        /// Runs the nested search coroutines, parents the generated target objects, and supplies
        /// the HarvestMature switch.
        /// </summary>
        [SerializeField, JsonProperty]
        private FarmZoneManager farmZoneManager;

        /// <summary>
        /// Set by FindPlant as a side effect. It is cleared when a non-tree harvest or a chop
        /// completes, and when the teardown finishes.
        /// </summary>
        [SerializeField, JsonProperty]
        private Plant plant;
        /// <summary>
        /// Each command field is paired with the GameObject it targets; the paired target is what
        /// the matching finish callback destroys.
        /// </summary>
        [SerializeField, JsonProperty]
        private Command plantCommand;
        [SerializeField, JsonProperty]
        private GameObject plantTarget;

        [SerializeField, JsonProperty]
        private Command harvestCommand;
        [SerializeField, JsonProperty]
        private GameObject harvestTarget;

        [SerializeField, JsonProperty]
        private Command chopCommand;
        [SerializeField, JsonProperty]
        private GameObject chopTarget;

        [SerializeField, JsonProperty]
        private Command tillCommand;
        [SerializeField, JsonProperty]
        private GameObject tillTarget;

        /// <summary>
        /// New tiles start in Init, and the first Process run classifies the terrain block under
        /// them.
        /// </summary>
        public FarmBlock(Coordinate location, Block seed, GameObject farmer, GameObject logger, FarmZoneManager farmZoneManager)
        {
            this.location = location;
            this.seed = seed;
            this.farmer = farmer;
            this.logger = logger;
            this.farmZoneManager = farmZoneManager;
            this.state = FarmBlockState.Init;
        }

        public Coordinate Location
        {
            get { return location; }
        }

        public FarmBlockState State
        {
            get { return state; }
        }

        /// <summary>
        /// Event subscriptions are not serialized, so after loading, the finish handlers are
        /// re-attached to any restored commands. The plant command is left out because
        /// CreatePlantCommand never subscribes to its event.
        /// </summary>
        [OnLateDeserialized]
        public void OnDeserialize(StreamingContext context)
        {
            if (harvestCommand != null && harvestCommand.Action != null)
            {
                harvestCommand.Action.ActionFinishedEvent += OnHarvestActionFinished;
            }
            if (chopCommand != null && chopCommand.Action != null)
            {
                chopCommand.Action.ActionFinishedEvent += OnChopActionFinished;
            }
            if (tillCommand != null && tillCommand.Action != null)
            {
                tillCommand.Action.ActionFinishedEvent += OnTillActionFinished;
            }
        }

        /// <summary>
        /// Does nothing at all when the tile is Invalid or Destroyed, has no farmer, or holds a
        /// tree or fruit tree with no logger; the tile stays frozen in its state until a worker is
        /// assigned.
        /// </summary>
        public IEnumerator Process()
        {
            bool validState = true;
            if (state == FarmBlockState.Invalid || state == FarmBlockState.Destroyed)
            {
                validState = false;
            }
            else if (farmer == null)
            {
                validState = false;
            }
            else if (plant != null)
            {
                if (plant.PlantType == PlantType.FruitTree || plant.PlantType == PlantType.Tree)
                {
                    if (logger == null)
                    {
                        validState = false;
                    }
                }
            }
            if (validState)
            {
                // The terrain block is read once per run; the Init, Tilling and DestroyFinal
                // states compare its definition to decide transitions.
                var block = Engine.TerrainEntity[location];
                var bd = block.GetDefinition();

                switch (state)
                {
                    case FarmBlockState.Init:
                        {
                            // Dirt, Grass and DirtyGrass need tilling first, ground that is
                            // already Tilled Dirt skips straight to planting, and anything else
                            // can never be farmed.
                            if (bd.Category.In("Dirt", "Grass", "DirtyGrass"))
                            {
                                state = FarmBlockState.Dirt;
                            }
                            else if (bd.Name == "Tilled Dirt")
                            {
                                state = FarmBlockState.Tilled;
                            }
                            else
                            {
                                state = FarmBlockState.Invalid;
                            }
                            break;
                        }
                    case FarmBlockState.Dirt:
                        {
                            //Check if it's already being tilled and assign the work.
                            if (tillCommand == null)
                            {
                                // When an existing till command for this tile is found, the state
                                // stays Dirt for this run and the else branch below moves it to
                                // Tilling on the next run.
                                yield return farmZoneManager.StartCoroutine(FindCommand(ActionType.Till, a => { tillCommand = a; }));
                                if (tillCommand == null)
                                {
                                    CreateTillCommand();
                                    state = FarmBlockState.Tilling;
                                }
                            }
                            else
                            {
                                state = FarmBlockState.Tilling;
                            }
                            break;
                        }
                    case FarmBlockState.Tilling:
                        {
                            //Check to see if the command was removed and we need to re plan it.
                            if (tillCommand == null)
                            {
                                // The checks below run afterwards and can override this fallback;
                                // for example, a command that was removed after the ground became
                                // Tilled Dirt still ends in Tilled rather than Dirt.
                                state = FarmBlockState.Dirt;
                            }
                            if (bd.Name == "Tilled Dirt")
                            {
                                state = FarmBlockState.Tilled;
                            }
                            else if (!bd.Category.In("Dirt", "Grass", "DirtyGrass"))
                            {
                                state = FarmBlockState.Invalid;
                            }
                            break;
                        }
                    case FarmBlockState.Tilled:
                        {
                            // FindPlant is only consulted while no plant is known, and it stores
                            // whatever it finds into plant, so a plant appearing above the tile
                            // moves the state to Planted on the next run.
                            if (plant == null && FindPlant() == null)
                            {
                                if (plantCommand == null || plantCommand.Action == null)
                                {
                                    yield return farmZoneManager.StartCoroutine(FindCommand(ActionType.Plant, a => { plantCommand = a; }));
                                }
                                if (plantCommand == null || plantCommand.Action == null)
                                {
                                    // The plant is checked again so that a plant which appeared
                                    // while the search coroutine was yielding does not get a
                                    // second plant command. No seed in stock means the tile simply
                                    // waits here.
                                    if (FindPlant() == null && IsSeedAvailable())
                                    {
                                        CreatePlantCommand();
                                    }
                                }
                            }
                            else
                            {
                                state = FarmBlockState.Planted;
                            }
                            break;
                        }
                    case FarmBlockState.Planted:
                        {
                            if (plant == null)
                            {
                                state = FarmBlockState.Tilled;
                            }
                            else
                            {
                                // Only a fully grown plant moves on, and only while the zone has
                                // HarvestMature turned on; otherwise the tile stays in Planted.
                                if (plant.Complete && farmZoneManager.HarvestMature)
                                {
                                    if (plantCommand != null)
                                    {
                                        // The plant command is no longer needed once the plant is
                                        // grown, so its action and target marker are destroyed
                                        // here.
                                        OnPlantActionFinished(plantCommand.Action);
                                    }
                                    state = FarmBlockState.ReadyToHarvest;
                                }
                            }
                            break;
                        }
                    case FarmBlockState.ReadyToHarvest:
                        {
                            if (plant == null)
                            {
                                state = FarmBlockState.Tilled;
                            }
                            else
                            {
                                // The plant's first child is the harvest target. With no children
                                // there is nothing to harvest yet, and the state is held.
                                if (plant.transform.childCount != 0)
                                {
                                    //If it's already being harvested, don't create another harvest command.
                                    if (harvestCommand != null && harvestCommand.Finished)
                                    {
                                        // Trees keep their plant reference so the chop step can
                                        // target the same plant. Other plants are forgotten, and
                                        // the tile goes back to Tilled for a fresh planting.
                                        if (plant.PlantType == PlantType.FruitTree || plant.PlantType == PlantType.Tree)
                                        {
                                            //STATE: ReadyToChop
                                            state = FarmBlockState.ReadyToChop;
                                            plantCommand = null;
                                            tillCommand = null;
                                            tillTarget = null;
                                            harvestCommand = null;
                                            harvestTarget = null;
                                        }
                                        else
                                        { //STATE: tilled
                                            state = FarmBlockState.Tilled;
                                            plantCommand = null;
                                            plant = null;
                                            plantTarget = null;
                                            tillCommand = null;
                                            tillTarget = null;
                                            harvestCommand = null;
                                            harvestTarget = null;
                                        }
                                    }
                                    else if (harvestCommand == null || harvestCommand.Action == null)
                                    { // These states apply only when we are trying to harvest again (or it got removed).
                                        yield return farmZoneManager.StartCoroutine(FindCommand(ActionType.Harvest, a => { harvestCommand = a; }));
                                        if (harvestCommand == null || harvestCommand.Action == null)
                                        {
                                            CreateHarvestCommand();
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    case FarmBlockState.ReadyToChop:
                        {
                            // The tree vanished by other means, so the chop work is dropped and
                            // the tile is replanted.
                            if (plant == null)
                            {
                                state = FarmBlockState.Tilled;
                                chopCommand = null;
                                chopTarget = null;
                                break;
                            }
                            // No child object means nothing to chop yet, so the tile waits.
                            if (plant.transform.childCount == 0)
                            {
                                break;
                            }

                            if (chopCommand == null || chopCommand.Action == null)
                            {
                                yield return farmZoneManager.StartCoroutine(FindCommand(ActionType.Chop, a => { chopCommand = a; }));
                                if (chopCommand == null || chopCommand.Action == null)
                                {
                                    CreateChopCommand();
                                }
                            }
                            else
                            {
                                // A finished chop returns the tile to Tilled with no plant, ready
                                // for a new planting cycle.
                                if (chopCommand.Finished)
                                {
                                    state = FarmBlockState.Tilled;
                                    plant = null;
                                    chopCommand = null;
                                    chopTarget = null;
                                }
                            }

                            break;
                        }
                    // Teardown begins here via StartDestroy. A harvest command is ensured, but the
                    // state moves on in the same run without waiting for it to finish. A plant
                    // with no children leaves the state unchanged.
                    case FarmBlockState.DestroyHarvest:
                        {

                            if (plant != null)
                            {
                                if (plant.transform.childCount > 0)
                                {
                                    if (harvestCommand == null || harvestCommand.Action == null)
                                    { // These states apply only when we are trying to harvest again (or it got removed).
                                        yield return farmZoneManager.StartCoroutine(FindCommand(ActionType.Harvest, a => { harvestCommand = a; }));
                                        if (harvestCommand == null || harvestCommand.Action == null)
                                        {
                                            CreateHarvestCommand();
                                        }
                                    }
                                    if (plant.PlantType == PlantType.Tree || plant.PlantType == PlantType.FruitTree)
                                    {
                                        state = FarmBlockState.DestroyChop;
                                    }
                                    else
                                    {
                                        state = FarmBlockState.DestroyUnTill;
                                    }
                                }
                            }
                            else
                            {
                                state = FarmBlockState.DestroyUnTill;
                            }

                            break;
                        }
                    case FarmBlockState.DestroyChop:
                        {
                            // CreateChopCommand returns without creating anything if the plant has
                            // no children, in which case this branch repeats on the next run.
                            if (chopCommand == null || chopCommand.Action == null)
                            {
                                yield return farmZoneManager.StartCoroutine(FindCommand(ActionType.Chop, a => { chopCommand = a; }));
                                if (chopCommand == null || chopCommand.Action == null)
                                {
                                    CreateChopCommand();
                                }
                            }
                            else
                            {
                                if (chopCommand.Finished)
                                {
                                    state = FarmBlockState.DestroyUnTill;
                                }
                            }
                            break;
                        }
                    case FarmBlockState.DestroyUnTill:
                        {
                            // Untilling waits until the plant reference is gone. The till command
                            // is created with till false, which asks the TillAction to turn the
                            // ground back into dirt.
                            if (plant == null)
                            {
                                //First we prepare a command to untill
                                if (tillCommand == null)
                                {
                                    yield return farmZoneManager.StartCoroutine(FindCommand(ActionType.Till, a => { tillCommand = a; }));
                                    if (tillCommand == null)
                                    {
                                        CreateTillCommand(false);
                                        state = FarmBlockState.DestroyFinal;
                                    }
                                }
                                else
                                {
                                    state = FarmBlockState.DestroyFinal;
                                    // this is when we are already executing the untill.
                                }
                            }
                            break;
                        }
                    case FarmBlockState.DestroyFinal:
                        {
                            if (tillCommand == null)
                            {
                                state = FarmBlockState.DestroyUnTill;
                            }
                            else
                            {
                                // If the worker finished but the ground is still Tilled Dirt, the
                                // command is discarded and DestroyUnTill plans a new one. Once the
                                // block is anything other than Tilled Dirt, the tile is Destroyed
                                // and every command and target reference is released.
                                if (tillCommand.Finished && bd.Name == "Tilled Dirt")
                                {
                                    Engine.WorkAllocator.RemoveCommand(tillCommand);
                                    tillCommand = null;
                                    state = FarmBlockState.DestroyUnTill;
                                }
                                else if (bd.Name != "Tilled Dirt")
                                {
                                    state = FarmBlockState.Destroyed;
                                    plantCommand = null;
                                    plant = null;
                                    plantTarget = null;
                                    tillCommand = null;
                                    tillTarget = null;
                                    harvestCommand = null;
                                    harvestTarget = null;
                                }
                            }
                            break;
                        }
                }


            }
        }

        /// <summary>
        /// Iterators cannot take out parameters, so a found command is handed back through the
        /// assign callback. When nothing matches, assign is never called and the caller's field
        /// keeps its previous value.
        /// </summary>
        IEnumerator FindCommand(ActionType actionType, Action<Command> assign)
        {
            // A snapshot is iterated because the coroutine yields between items, and the
            // allocator's list may change meanwhile.
            var commands = Engine.WorkAllocator.Commands.ToArray();
            foreach (var c in commands)
            {
                // A command matches when its action type is the requested one and its target
                // object's position rounds to this tile's coordinate.
                if (c.Action != null && c.TargetObject != null && c.Action.ActionType == actionType && c.TargetObject.transform.position.ToCoordinate() == location)
                {
                    assign(c);
                    break;
                }
                else
                {
                    // One frame is yielded for each non-matching command, which spreads a long
                    // scan over many frames. A list of 50 commands with no match therefore takes
                    // 50 frames.
                    yield return null;
                }
            }
        }

        /// <summary>
        /// Same match rule as FindCommand, but scans the live list in a single call and returns
        /// null when nothing matches.
        /// </summary>
        Command FindCommandInstant(ActionType actionType)
        {
            var commands = Engine.WorkAllocator.Commands;
            foreach (var c in commands)
            {
                if (c.Action != null && c.TargetObject != null && c.Action.ActionType == actionType && c.TargetObject.transform.position.ToCoordinate() == location)
                {
                    return c;
                }
            }
            return null;
        }

        void CreateHarvestCommand()
        {
            if (plant == null || plant.gameObject == null)
            {
                return;
            }
            // The harvest action is attached to the plant's first child. GetOrAddComponent reuses
            // a HarvestAction already on that object instead of adding a second one.
            harvestTarget = plant.transform.GetChild(0).gameObject;
            var action = harvestTarget.GetOrAddComponent<HarvestAction>();
            harvestCommand = new Command(action, harvestTarget);
            harvestCommand.AddRestrictedWorker(farmer);
            Engine.WorkAllocator.AddCommand(harvestCommand);
            action.ActionFinishedEvent += OnHarvestActionFinished;
        }

        void OnHarvestActionFinished(BaseAction action)
        {
            UnityEngine.Object.Destroy(action);
            // Non-tree produce is destroyed along with the action. Tree children are kept because
            // the chop step targets the plant's first child as well.
            if (plant.PlantType != PlantType.Tree && plant.PlantType != PlantType.FruitTree)
            {
                UnityEngine.Object.Destroy(harvestTarget);
            }
        }

        void CreateChopCommand()
        {
            if (plant == null || plant.gameObject == null || plant.transform.childCount == 0)
            {
                return;
            }
            chopTarget = plant.transform.GetChild(0).gameObject;
            var action = chopTarget.GetOrAddComponent<ChopAction>();
            chopCommand = new Command(action, chopTarget);
            // Chop work is restricted to the logger, not the farmer, which is why Process halts
            // for trees when no logger is assigned.
            chopCommand.AddRestrictedWorker(logger);
            Engine.WorkAllocator.AddCommand(chopCommand);
            action.ActionFinishedEvent += OnChopActionFinished;
        }

        void OnChopActionFinished(BaseAction action)
        {
            UnityEngine.Object.Destroy(action);
            UnityEngine.Object.Destroy(chopTarget);
        }

        void CreatePlantCommand()
        {
            // The target is a generic marker object parented to the zone manager, without keeping
            // its world position, and placed one block above the ground, where FindPlant later
            // looks for the grown plant.
            plantTarget = UnityEngine.Object.Instantiate(Engine.GenericCommandTargetPrefab);
            plantTarget.transform.SetParent(farmZoneManager.gameObject.transform, false);

            plantTarget.transform.position = (location + Coordinate.Up).ToVector3();
            var action = plantTarget.AddComponent<PlantAction>();
            var plantItem = HelperMethods.GetPlantFromSeed(seed.ID, location);
            action.SetPlantDetail(plantItem, false);

            // The seed is taken from stock when the command is created, not when the planting
            // happens; UpdateSeed refunds it if the pending command is changed.
            Engine.GlobalInventory.RemoveItem(new Item(seed, 1));
            plantCommand = new Command(action, plantTarget);
            plantCommand.AddRestrictedWorker(farmer);
            Engine.WorkAllocator.AddCommand(plantCommand);
        }

        void OnPlantActionFinished(BaseAction action)
        {
            UnityEngine.Object.Destroy(action);
            UnityEngine.Object.Destroy(plantTarget);
        }

        bool IsSeedAvailable()
        {
            return Engine.GlobalInventory.HasItem(new Item(seed, 1));
        }

        Plant FindPlant()
        {
            Plant foundPlant = null;
            // Looks for a plant only when no plant command is pending or the existing one is
            // finished, so a planting in progress is not mistaken for an empty tile.
            if (plantCommand == null || plantCommand.Action == null || plantCommand.Finished)
            {
                foundPlant = plant = PlantMasterController.Instance.GetPlantAt(location + Coordinate.Up);
            }
            return foundPlant;
        }

        /// <summary>
        /// till true converts dirt to Tilled Dirt; false makes the TillAction convert the ground
        /// back to dirt, which the teardown uses.
        /// </summary>
        void CreateTillCommand(bool till = true)
        {
            tillTarget = UnityEngine.Object.Instantiate(Engine.GenericCommandTargetPrefab);
            tillTarget.transform.SetParent(farmZoneManager.gameObject.transform, false);

            tillTarget.transform.position = location.ToVector3();
            var action = tillTarget.AddComponent<TillAction>();
            action.ConvertToDirt(!till);
            tillCommand = new Command(action, tillTarget);
            tillCommand.AddRestrictedWorker(farmer);
            Engine.WorkAllocator.AddCommand(tillCommand);
            action.ActionFinishedEvent += OnTillActionFinished;
        }

        void OnTillActionFinished(BaseAction action)
        {
            UnityEngine.Object.Destroy(action);
            UnityEngine.Object.Destroy(tillTarget);
        }


        #region Management

        public void UpdateFarmer(GameObject newWorker)
        {
            // Pending farmer work is pulled from the old farmer's queue before the reference is
            // swapped, so any existing harvest, plant or till command requires the current farmer
            // to be non-null. Chop work belongs to the logger and is not touched.
            if (harvestCommand != null)
            {
                farmer.GetComponent<CommandQueue>().RemoveWork(harvestCommand);
            }
            if (plantCommand != null)
            {
                farmer.GetComponent<CommandQueue>().RemoveWork(plantCommand);
            }
            if (tillCommand != null)
            {
                farmer.GetComponent<CommandQueue>().RemoveWork(tillCommand);
            }
            this.farmer = newWorker;
            if (harvestCommand != null)
            {
                // The same command objects stay in the allocator and are restricted to the new
                // worker instead of being recreated.
                harvestCommand.AddRestrictedWorker(newWorker);
            }
            if (plantCommand != null)
            {
                plantCommand.AddRestrictedWorker(newWorker);
            }
            if (tillCommand != null)
            {
                tillCommand.AddRestrictedWorker(newWorker);
            }
        }

        public void UpdateLogger(GameObject newWorker)
        {            
            // Only the reference changes; an existing chop command is left as it is.
            logger = newWorker;
        }

        public void UpdateSeed(Block newSeed)
        {
            var oldSeed = seed;
            seed = newSeed;
            // When no plant command is pending, only the seed type changes, and the next
            // CreatePlantCommand uses the new one.
            if (plantCommand != null && plantCommand.Action != null && !plantCommand.Action.Finished)
            {
                // The seed taken for the pending command is returned first, so the stock check
                // below also counts it when both seed types are the same block.
                Engine.GlobalInventory.AddToInventory(new Item(oldSeed, 1));
                if (IsSeedAvailable())
                {
                    Engine.GlobalInventory.RemoveItem(new Item(seed, 1));
                    var plantItem = HelperMethods.GetPlantFromSeed(seed.ID, location);
                    var plantAction = plantCommand.Action as PlantAction;
                    plantAction.SetPlantDetail(plantItem, false);
                }
                else
                {
                    // Without the new seed in stock, the pending planting is cancelled entirely,
                    // and the Tilled state will plan a new one once seed is available.
                    farmer.GetComponent<CommandQueue>().RemoveWork(plantCommand);
                    Engine.WorkAllocator.RemoveCommand(plantCommand);
                    OnPlantActionFinished(plantCommand.Action);
                    plantCommand = null;
                    plantTarget = null;
                }

            }
        }

        public void StartDestroy()
        {
            // Repeated calls during teardown do nothing, so an in-progress teardown is not
            // restarted.
            if (!state.In(FarmBlockState.DestroyFinal, FarmBlockState.DestroyHarvest,
                FarmBlockState.DestroyUnTill, FarmBlockState.Destroyed, FarmBlockState.DestroyChop))
            {
                state = FarmBlockState.DestroyHarvest;
                if (harvestCommand != null)
                {
                    // Work is removed only from the farmer's queue; the command fields and
                    // allocator entries are kept, so the Destroy states can still see the
                    // commands.
                    farmer.GetComponent<CommandQueue>().RemoveWork(harvestCommand);
                }
                if (plantCommand != null)
                {
                    farmer.GetComponent<CommandQueue>().RemoveWork(plantCommand);
                }
                if (tillCommand != null)
                {
                    farmer.GetComponent<CommandQueue>().RemoveWork(tillCommand);
                }
            }
        }

        public void RemoveFarmer()
        {            
            // Each farmer command is removed from the allocator and its field cleared. With farmer
            // null, Process then skips every state until UpdateFarmer assigns a new worker.
            if (harvestCommand != null)
            {                
                Engine.WorkAllocator.RemoveCommand(harvestCommand);                
            }
            harvestCommand = null;
            if (plantCommand != null)
            {
                Engine.WorkAllocator.RemoveCommand(plantCommand);
            }
            plantCommand = null;
            if (tillCommand != null)
            {
                Engine.WorkAllocator.RemoveCommand(tillCommand);
            }
            tillCommand = null;
            farmer = null;
        }

        public void RemoveLogger()
        {
            // Removes only the chop work. With logger null, Process halts on tree and fruit tree
            // tiles but keeps running for other plants.
            if (chopCommand != null)
            {
                Engine.WorkAllocator.RemoveCommand(chopCommand);
            }
            chopCommand = null;
            logger = null;
        }
        #endregion

    }
}
