/*
 * Shows a row of resource counters in the HUD: three meal tiers, living Kin, and stored and
 * produced energy. Start creates one entry per counter from a shared prefab and keeps its Text for
 * later writes. Update then refreshes each group on its own trigger: energy once a second, meals
 * when the global inventory reports a change, and Kin when the count changes or every 20 seconds.
 * Meal refreshes also raise a periodic chat warning when food runs low compared with the Kin
 * population.
 */
using Assets.Code.Attributes;
using Assets.Code.BlockData;
using Assets.Code.Energy;
using Assets.Code.Forge;
using Assets.Code.Library;
using Assets.Code.Plants;
using Assets.Code.UI.Crafting;
using Assets.Code.Utility;
using Code.Relationships;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Assets.Code.UI
{
    public class QuantityPanel : MonoBehaviour
    {
        [SerializeField]
        private GameObject qtyItemPrefab;

        /// <summary>
        /// Each counter is a prefab instance with "Image" and "Text" children; the GameObject and
        /// its Text are kept as a pair.
        /// </summary>
        private GameObject kinQty;

        private Text kinText;

        private GameObject energyStoredQty;
        private Text energyStoredText;
        private GameObject energyProductionQty;
        private Text energyProductionText;
        private GameObject storageQty;
        private Text storageText;

        private GameObject rawMealsQty;
        private GameObject basicMealsQty;
        private GameObject gourmetMealsQty;
        private Text rawMealsText;
        private Text basicMealsText;
        private Text gourmetMealsText;

        /// <summary>
        /// Kin count shown last time; Update compares against it to spot population changes between
        /// timed refreshes.
        /// </summary>
        private int lastTotalKin;
        private float elapsed;

        /// <summary>
        /// Starts true so the first Update fills the meal texts before any inventory change has
        /// been reported.
        /// </summary>
        private bool globalInvChanged = true;
        /// <summary>
        /// These timers grow by frame time; each resets only when its block runs, so they measure
        /// time since that block last ran.
        /// </summary>
        private float foodWarningTimer;
        private float kinTimer;

        /// <summary>
        /// Entries are parented in creation order, so meals, then Kin, then energy follow each
        /// other as siblings.
        /// </summary>
        void Start()
        {
            SetupNV();
            SetupKinQty();
            SetupEnergy();

            // Only sets a flag; the meal counts are recomputed at most once per frame in Update,
            // however many changes arrive.
            Engine.GlobalInventory.PropertyNotification.OnPropertyChanged += p => globalInvChanged = true;
        }

        private void ConfigTooltip(TooltipTrigger tt, string text, int x, int y)
        {
            tt.ToolTipText = text;
            tt.overideSize = new Vector2(x, y);
        }

        private void SetupEnergy()
        {
            energyStoredQty = Instantiate(qtyItemPrefab);
            energyStoredQty.transform.SetParent(transform);
            energyStoredQty.FindChild("Image").GetComponent<Image>().sprite = Resources.Load<Sprite>("EnergyStored");
            energyStoredText = energyStoredQty.FindChild("Text").GetComponent<Text>();
            ConfigTooltip(
                energyStoredQty.GetComponentInChildren<TooltipTrigger>(),
                "The amount of energy in power units (pU) currently stored vs the total pU storage capacity",
                300, 40);

            energyProductionQty = Instantiate(qtyItemPrefab);
            energyProductionQty.transform.SetParent(transform);
            energyProductionQty.FindChild("Image").GetComponent<Image>().sprite = Resources.Load<Sprite>("EnergyProduced");
            energyProductionText = energyProductionQty.FindChild("Text").GetComponent<Text>();
            ConfigTooltip(
                energyProductionQty.GetComponentInChildren<TooltipTrigger>(),
                "The amount of energy being generated vs the amount of energy in power units (pU) needed per second",
                400, 40);
        }

        private void SetupKinQty()
        {
            kinQty = Instantiate(qtyItemPrefab);
            kinQty.transform.SetParent(transform);
            kinQty.FindChild("Image").GetComponent<Image>().sprite = Resources.Load<Sprite>("Kin");
            kinText = kinQty.FindChild("Text").GetComponent<Text>();
            ConfigTooltip(kinQty.GetComponentInChildren<TooltipTrigger>(), "How many Kin that are currently living on your world", 200, 40);
        }

        private void SetupNV()
        {
            CreateMealEntry(ref rawMealsQty, ref rawMealsText, "The number of Raw meals available", "Carrot");
            CreateMealEntry(ref basicMealsQty, ref basicMealsText, "The number of Basic meals available", "Chicken Meat");
            CreateMealEntry(ref gourmetMealsQty, ref gourmetMealsText, "The number of Gourmet meals available", "ChickenPotPie");
        }

        /// <summary>
        /// Fields are passed by ref so one helper can fill whichever meal field pair the caller
        /// names.
        /// </summary>
        private void CreateMealEntry(ref GameObject qtyGO, ref Text text, string tooltip, string iconName)
        {
            qtyGO = Instantiate(qtyItemPrefab);
            qtyGO.transform.SetParent(transform);
            qtyGO.FindChild("Image").GetComponent<Image>().sprite = Resources.Load<Sprite>(iconName);
            text = qtyGO.FindChild("Text").GetComponent<Text>();
            ConfigTooltip(qtyGO.GetComponentInChildren<TooltipTrigger>(), tooltip, 200, 40);
        }

        /// <summary>
        /// Sums nutrition value times quantity for every global inventory entry whose block is a
        /// Food item, e.g. 4 items of NV 25 add 100.
        /// </summary>
        public static float ComputeTotalNV()
        {
            var total = 0f;

            foreach (var food in Engine.GlobalInventory.Inventory)
                if (Engine.BlockManager[food.Key.ID].ItemType == ItemType.Food)
                    total += Engine.FoodRegister.GetNV(food.Key) * food.Value;

            return total;
        }

        void Update()
        {
            // Unity calls Start before the first Update, so the Text fields used below are already
            // assigned.
            elapsed += Time.deltaTime;
            foodWarningTimer += Time.deltaTime;
            kinTimer += Time.deltaTime;

            if (elapsed >= 1f) //only assess every second
            {
                // Resets to zero, so any time over one second is dropped and refreshes stay
                // roughly a second apart.
                elapsed = 0;

                energyStoredText.text = string.Format("{0:0} pU/{1:0} pU",
                    EnergyStorage.AllEnergyStorage.Sum(c => c.StoredEnergy),
                    EnergyStorage.AllEnergyStorage.Sum(c => c.TotalCapacity));
                // A producer adds GenerateEPS times GenerationRate only while Operational, e.g. 10
                // EPS at rate 0.5 shows 5; stopped producers add 0.
                energyProductionText.text = string.Format("{0:0} pU/{1:0} pU",
                    EnergyProducer.AllProducers.Sum(c => c.GenerateEPS * c.GenerationRate * (c.Operational ? 1 : 0)),
                    EnergyConsumer.AllConsumers.Sum(c => c.InputEPS));
            }

            if (globalInvChanged)
            {
                globalInvChanged = false;

                float rawMeals = ComputeMeals(MealType.Raw);
                float basicMeals = ComputeMeals(MealType.Basic);
                float gourmetMeals = ComputeMeals(MealType.Gourmet);
                float totalMeals = rawMeals + basicMeals + gourmetMeals;

                rawMealsText.text = string.Format("{0:0} Raw Meals", rawMeals);
                basicMealsText.text = string.Format("{0:0} Basic Meals", basicMeals);
                gourmetMealsText.text = string.Format("{0:0} Gourmet Meals", gourmetMeals);

                // Occasionally warn about food levels changing
                if (foodWarningTimer >= 300f)
                {
                    foodWarningTimer = 0f;

                    if (totalMeals < KinInfo.AllKin.Count)
                    {
                        ChatController.Instance.DisplayMessage(MessageImportance.Critical, "Food storage has reached critically low levels");
                    }
                    else if (totalMeals < KinInfo.AllKin.Count * 2)
                    {
                        ChatController.Instance.DisplayMessage(MessageImportance.Warning, "Food storage is getting low");
                    }
                }
            }

            // The 20-second refresh also picks up changes in the baby count, which does not set
            // any flag of its own.
            if (KinInfo.AllKin.Count != lastTotalKin || kinTimer > 20f)
            {
                kinTimer = 0f;
                kinText.text = string.Format("{0:0} Kin", KinInfo.AllKin.Count);
                var babCount = CotController.AllCots.Count(c => c.HasBabby);
                // Gives the singular for one, e.g. "3 Kin and 1 Baby", and "3 Kin and 2 Babies"
                // otherwise.
                if (babCount > 0)
                    kinText.text += string.Format(" and {0:0} Bab{1}", babCount, babCount == 1 ? "y" : "ies");

                lastTotalKin = KinInfo.AllKin.Count;
            }
        }

        /// <summary>
        /// Selects "Food" inventory items whose FoodDatabase entry has the requested meal type,
        /// then turns them into a meal count for the label. Any meal type not listed in the switch
        /// gives 0.
        /// </summary>
        private float ComputeMeals(MealType mealType)
        {
            float result = 0f;

            var foods = Engine.GlobalInventory
                .PeekItems("Food")
                .Where(f => Engine.FoodRegister.FoodDatabase[f.Block].mealType == mealType)
                .ToArray();

            switch (mealType)
            {
                case MealType.Raw:
                    {
                        // Raw food counts as meals by nutrition, with 100 NV per meal: 30 items of
                        // NV 10 give 300 / 100 = 3 meals.
                        result = foods
                            .Sum(f => f.Quantity * Engine.FoodRegister.FoodDatabase[f.Block].nV) / 100;
                        break;
                    }
                case MealType.Basic:
                case MealType.Gourmet:
                    {
                        // Basic and Gourmet items count one meal each, whatever their nutrition
                        // value.
                        result = foods.Sum(f => f.Quantity);
                        break;
                    }
            }

            return result;
        }
    }
}
