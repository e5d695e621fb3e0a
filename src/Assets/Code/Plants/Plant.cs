/*
 * Drives a single growing plant through a fixed sequence of stage prefabs. DoUpdate advances the
 * stage from a timestamp supplied by the caller, and each stage change rebuilds the child model
 * through UpdateModel. UpdateModel moves pending Chop and Harvest work from the old model onto
 * matching actions on the new one. The plant registers itself with PlantMasterController by
 * coordinate, either in Start or after loading, and deregisters in OnDestroy. Fruit trees show
 * fruit by switching on one child under a "Fruit" transform.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Assets.Code.BlockData;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Entities;
using Assets.Code.Forge;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Persistence;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.Plants
{
    public class Plant : MonoBehaviour
    {
        /// <summary>
        /// The JsonIgnore fields are per-type settings, so JSON serialization leaves them out and
        /// keeps only the growth state.
        /// </summary>
        [JsonIgnore]
        public string PlantName;
        [JsonIgnore]
        public PlantType PlantType;
        [JsonIgnore]
        public GameObject[] PlantStages;
        [JsonIgnore]
        public float SecondsToGrow;
        [JsonIgnore]
        public Yield FoodYield;
        [JsonIgnore]
        public Yield SeedYield;
        [SerializeField]
        private bool hasFruit;
        [JsonIgnore]
        [SerializeField]
        private string woodTypePrefix;
        [JsonIgnore]
        public string fruitName;
        /// <summary>
        /// Time counted since startTime in the current stage, already scaled by growthRate; it is
        /// reset to zero on each stage change.
        /// </summary>
        [SerializeField]
        private float elapsed;
        [SerializeField]
        private GrowthRate growthRate;
        [SerializeField]
        private int currentStage;
        /// <summary>
        /// Extra seconds each stage needs on top of SecondsToGrow, set from the plant's position in
        /// Start.
        /// </summary>
        private float randomUpdateSeconds;
        /// <summary>
        /// Set when a model rebuild is deferred; DoUpdate checks it and clears it through
        /// UpdateModel.
        /// </summary>
        private bool updateModel;
        private EntityVolume entityVolume;
        [SerializeField]
        private float startTime;
        [SerializeField]
        private bool harvestable = true;
        [SerializeField]
        private float hitPoints = 1f;
        [SerializeField]
        private bool allowGrow = true;

        public int CurrentStage
        {
            get { return currentStage; }
        }

        public bool Complete
        {
            get { return currentStage >= PlantStages.Length - 1; }
        }

        public float GrowthPct
        {
            get
            {
                // Blends the stage index with progress inside the stage. With 4 stages, stage 1
                // and elapsed at half of SecondsToGrow: (1 + 1 + 0.5 / 4) / 4 = 0.53125.
                return Mathf.Clamp((currentStage + 1 + Mathf.Clamp(elapsed / SecondsToGrow * 1f, 0f, 1f) / PlantStages.Length) / PlantStages.Length, 0f, 1f);
            }
        }

        public string WoodTypePrefix
        {
            get { return woodTypePrefix; }
        }

        public GrowthRate GrowthRate
        {
            get { return growthRate; }
        }

        public void RegisterSeeds()
        {
            // The seed block is defined only once; later plants of the same type find the
            // definition and skip this.
            if (SeedYield != null && !string.IsNullOrEmpty(SeedYield.blockName) && !Utility.Engine.BlockManager.IsBlockDefinition(SeedYield.blockName, false))
            {
                Utility.Engine.BlockManager.DefineNewBlock(SeedYield.blockName, "Seed", ItemType.Seed, (Material)null);
            }
        }

        public void Init(float e)
        {
            startTime = e;
        }

        public void ToggleGrow(bool grow)
        {
            allowGrow = grow;
        }

        /// <summary>
        /// e is an absolute time on the same clock as Init, not a delta. Growth stops once the last
        /// stage is reached or after ToggleGrow(false).
        /// </summary>
        public void DoUpdate(float e)
        {
            if (Complete || !allowGrow)
            {
                return;
            }

            // Reduced growth runs at a quarter speed. With SecondsToGrow 100 and
            // randomUpdateSeconds 10, a stage needs 440 seconds of e instead of 110.
            elapsed = (e - startTime) * (growthRate == GrowthRate.Reduced ? 0.25f : 1f);

            if (updateModel)
            {
                UpdateModel();
            }

            if (elapsed >= SecondsToGrow + randomUpdateSeconds)
            {
                // Rebasing startTime to the current time makes the next stage count from zero.
                startTime = e;
                elapsed = 0f;
                currentStage++;
                UpdateModel();
            }

            if (entityVolume != null)
            {
                entityVolume.RefreshReserved();
            }
        }

        private void Start()
        {
            Coordinate location = transform.position.ToCoordinate();
            // The offset depends on the X and Z coordinates, so plants in different places change
            // stage at slightly different moments.
            randomUpdateSeconds = Utility.HelperMethods.ComputeNoiseInRange(location.X - 150, location.Z + 90, 30f);

            // When a save is loading before the scene is ready, OnLateDeserialize does the model
            // setup and registration instead.
            if (GameManager.GameMode != GameMode.LoadGame || GameManager.SceneReady)
            {
                UpdateModel();
                PlantMasterController.Instance.RegisterPlant(transform.position.ToCoordinate(), this);
            }
        }

        [OnLateDeserialized]
        public void OnLateDeserialize(StreamingContext context)
        {
            // Trees and fruit trees do not rebuild their model here; a complete fruit tree only
            // has its saved fruit state applied again.
            if (PlantType != PlantType.Tree && PlantType != PlantType.FruitTree)
            {
                UpdateModel();
            }

            if (PlantType == PlantType.FruitTree && Complete)
            {
                StartCoroutine(DelayedFruitUpdate());
            }

            PlantMasterController.Instance.RegisterPlant(transform.position.ToCoordinate(), this);
        }

        private IEnumerator DelayedFruitUpdate()
        {
            // Waits one frame before touching the "Fruit" hierarchy, which is then rebuilt from
            // the deserialized hasFruit.
            yield return null;

            if (hasFruit)
            {
                Fruitify();
            }
            else
            {
                RemoveFruit();
            }
        }

        private void OnDestroy()
        {
            PlantMasterController.Instance.DeRegisterPlant(transform.position.ToCoordinate());
        }

        public void SetComplete()
        {
            currentStage = PlantStages.Length - 1;
            // Only flags the rebuild instead of rebuilding at once. hitPoints goes back to full
            // because the plant now counts as a new one.
            updateModel = true;
            hitPoints = 1f;
        }

        public void SetRandomStage(float stagePct)
        {
            var random = new Utility.ThreadSafeRandom();
            // The lower bound is (int)(stagePct * count); with stagePct 0.5 and 4 stages it is 2.
            currentStage = random.Next((int)(stagePct * PlantStages.Length), PlantStages.Length);
            updateModel = true;
            hitPoints = 1f;
        }

        public void ForceGrow()
        {
            if (!Complete)
            {
                currentStage++;
                elapsed = 0f;
                UpdateModel();
            }
        }

        public void ForceUnGrow()
        {
            // Stage 0 is the floor, so calling this at stage 0 changes nothing.
            if (currentStage != 0)
            {
                currentStage--;
                UpdateModel();
                elapsed = 0f;
            }
        }

        private void UpdateModel()
        {
            updateModel = false;
            ActionReassignment[] reassignments = null;
            bool harvestFinished = false;

            // Commands and the finished-harvest state are read before the old model is destroyed.
            // With several children, the values from the last child are the ones kept.
            if (gameObject.transform.childCount > 0)
            {
                foreach (Transform child in gameObject.transform)
                {
                    GameObject oldModel = child.gameObject;
                    HarvestAction oldHarvest = oldModel.GetComponentInChildren<HarvestAction>();
                    harvestFinished = oldHarvest != null && oldHarvest.Finished;
                    reassignments = GetCommandsThatNeedReassigning(oldModel.gameObject);
                    ForgeHelper.NetworkDestroy(oldModel.gameObject);
                    PlantMasterController.Instance.UnTrackOldModel(oldModel.gameObject);
                }
            }

            GameObject model = Instantiate(PlantStages[currentStage]);
            model.transform.SetParent(gameObject.transform, false);

            if (!harvestable)
            {
                Destroy(model.GetComponentInChildren<HarvestAction>());
            }

            if (reassignments != null)
            {
                foreach (ActionReassignment reassignment in reassignments)
                {
                    // Work moves to the first action on the new model with the same ActionType. It
                    // is dropped when the new stage has no such action.
                    BaseAction action = model.GetComponentsInChildren<BaseAction>().FirstOrDefault(a => a.ActionType == reassignment.actionType);
                    if (action != null)
                    {
                        var command = new Command(action, model);
                        Utility.Engine.WorkAllocator.AddCommand(command);
                    }
                }

                // A finished harvest must not become harvestable again only because the model was
                // swapped, so the new HarvestAction is removed.
                if (harvestFinished)
                {
                    HarvestAction harvest = model.GetComponentInChildren<HarvestAction>();
                    if (harvest != null)
                    {
                        Destroy(harvest);
                    }
                }
            }

            if (Complete && PlantType == PlantType.FruitTree)
            {
                Fruitify();
            }

            // Cached so that DoUpdate can refresh reserved space on the current model each tick.
            entityVolume = model.GetComponentInChildren<EntityVolume>();
            PlantMasterController.Instance.TrackUpdatedModel(model);
        }

        private void Fruitify()
        {
            hasFruit = true;
            Transform fruit = transform.FindChildRecursive("Fruit", true);
            foreach (Transform child in fruit)
            {
                // Only the child named fruitName stays active, so one fruit hierarchy can hold
                // several fruit variants.
                child.gameObject.SetActive(child.gameObject.name == fruitName);
            }
            RendererManager.Instance.Track(fruit.gameObject);
        }

        private ActionReassignment[] GetCommandsThatNeedReassigning(GameObject go)
        {
            var reassignments = new List<ActionReassignment>();
            BaseAction[] actions = go.GetComponentsInChildren<BaseAction>();
            var toRemove = new List<Command>();

            foreach (BaseAction action in actions)
            {
                // Only Chop and Harvest work is tied to the model that is being replaced.
                if (action.ActionType != ActionType.Chop && action.ActionType != ActionType.Harvest)
                {
                    continue;
                }

                foreach (Command command in Utility.Engine.WorkAllocator.Commands)
                {
                    if (command.Action == action)
                    {
                        // A Chop command that belongs to a master command is removed but not
                        // re-created. Harvest commands and stand-alone Chop commands are recorded
                        // for reassignment.
                        if (action.ActionType != ActionType.Chop || command.MasterCommand == null)
                        {
                            reassignments.Add(new ActionReassignment
                            {
                                actionType = action.ActionType,
                                assignedWorkers = command.AssignedWorkers.ToArray()
                            });
                        }
                        toRemove.Add(command);
                    }
                }
            }

            // The commands are removed after the scan, so WorkAllocator.Commands is not changed
            // while it is enumerated.
            toRemove.ForEach(r => Utility.Engine.WorkAllocator.RemoveCommand(r, true, true));
            return reassignments.ToArray();
        }

        public void SetHarvestable(bool harvestable)
        {
            this.harvestable = harvestable;
        }

        public void RemoveFruit()
        {
            hasFruit = false;
            Transform fruit = transform.FindChildRecursive("Fruit", true);
            foreach (Transform child in fruit)
            {
                child.gameObject.SetActive(false);
            }
            RendererManager.Instance.UnTrack(fruit.gameObject);
        }

        public void SetStage(int stage)
        {
            // The stage is not range-checked; UpdateModel indexes PlantStages with it directly.
            currentStage = stage;
            UpdateModel();
        }

        public void SetGrowthRate(GrowthRate rate)
        {
            // A complete plant keeps its rate, because the rate no longer affects anything.
            if (!Complete)
            {
                growthRate = rate;
            }
        }

        public void ApplyDamage(float f)
        {
            // Starting from 1, three hits of 0.4 leave 0.6, then 0.2, then -0.2, and the third
            // destroys the object. OnDestroy then deregisters it.
            hitPoints -= f;
            if (hitPoints <= 0f)
            {
                Destroy(gameObject);
            }
        }

        public float ComputeHealth()
        {
            return hitPoints;
        }
    }

    /// <summary>
    /// Holds the work that was on an old model's action so UpdateModel can issue it again on the
    /// new model.
    /// </summary>
    internal class ActionReassignment
    {
        public ActionType actionType;
        public GameObject[] assignedWorkers;
    }
}
