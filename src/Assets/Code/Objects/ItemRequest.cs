/*
 * Tracks one crafting job for a CraftingManager through the ItemStatus states, and keeps its
 * progress across a JSON save and load. The constructor checks that the recipe is craftable,
 * resolves category requirements into concrete items, and takes them from the global inventory up
 * front. The owner calls Update repeatedly: Queued becomes Crafting, the first Crafting tick
 * submits work to the WorkAllocator, and the finish callback adds the item to the global inventory
 * and sets crafted, which the next Update turns into Crafted. CancelRequest refunds consumed
 * resources, while Reset withdraws submitted work and keeps them.
 */
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.SteamIntegration;
using Assets.Code.UI.InfoDialog;
using Assets.Code.Utility;
using Newtonsoft.Json;
using System;
using System.Linq;
using UnityEngine;

namespace Assets.Code.Objects
{
    [Serializable]
    class ItemRequest
    {
        [JsonProperty]
        public string ItemName;

        [SerializeField]
        [JsonProperty]
        ResourceRequirement[] specificRecipe;
        [JsonProperty]
        [SerializeField]
        CraftItemAction craftAction;
        [JsonProperty]
        [SerializeField]
        BaseAction operateAction;
        [JsonProperty]
        [SerializeField]
        GameObject craftingManagerGO;
        /// <summary>
        /// Not serialized, so Recreate looks it up again from craftingManagerGO.
        /// </summary>
        CraftingManager craftingManager;

        [JsonProperty]
        [SerializeField]
        ItemStatus status;
        [JsonProperty]
        [SerializeField]
        bool submitted;
        [JsonProperty]
        [SerializeField]
        bool craftSubmitted;
        [JsonProperty]
        [SerializeField]
        bool crafted;
        [SerializeField]
        [JsonProperty]
        bool valid;
        /// <summary>
        /// Set by ConsumeResources, and checked by CancelRequest to decide whether to refund.
        /// </summary>
        bool consumed;

        /// <summary>
        /// Parameterless constructor used when Json.NET rebuilds a saved request.
        /// </summary>
        public ItemRequest()
        {

        }

        public ItemRequest(CraftingManager cm, string item)
        {
            craftingManagerGO = cm.gameObject;
            craftingManager = cm;
            ItemName = item;
            var recipe = Engine.ObjectManager.GetRecipe(item);
            // An uncraftable request gets no specific recipe and consumes nothing.
            valid = RecipeHelper.IsCraftable(recipe);
            if (Valid)
            {
                CreateSpecificRecipe();
                // Order matters: ConsumeResources takes exactly the specificRecipe that
                // CreateSpecificRecipe has just built.
                ConsumeResources();
            }
        }

        public ItemStatus Status { get { return status; } }

        /// <summary>
        /// Runs after Json.NET has filled the fields. Event subscriptions are not saved, so the
        /// finish handlers are attached again here.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        public void Recreate(System.Runtime.Serialization.StreamingContext context)
        {
            craftingManager = craftingManagerGO.GetComponent<CraftingManager>();
            if (craftAction != null)
            {
                craftAction.ActionFinishedEvent += OnActionFinishedEvent;
            }

            if(operateAction != null)
            {
                operateAction.ActionFinishedEvent += OnOperateFinished;
            }
        }

        [JsonIgnore]
        public bool Valid { get { return valid; } }

        public void Update()
        {
            // Statuses other than Queued and Crafting are left unchanged.
            switch (status)
            {
                case ItemStatus.Queued:                    
                    status = ItemStatus.Crafting;                    
                    break;
                case ItemStatus.Crafting:
                    // craftSubmitted makes Craft run only once, until Reset or CancelRequest
                    // clears it.
                    if (!craftSubmitted)
                    {
                        Craft();
                    }
                    else if (crafted)
                    {
                        status = ItemStatus.Crafted;                        
                        craftingManager.SetEnd();

                        // Finishing a craft at an object named "CookingPot" unlocks a Steam
                        // achievement.
                        if (craftingManager.GetComponent<ObjectDetails>().ObjectName == "CookingPot")
                            SteamHelper.Instance.UnlockAchievement(SteamStatsAndAchievements.Achievement.ACH_APPRENTICE_CHEF);
                    }                    
                    break;
                
            }
        }

        void ConsumeResources()
        {
            consumed = true;
            Engine.GlobalInventory.TakeItems(specificRecipe);
        }

        public void CancelRequest()
        {
            // Refunds only when resources were taken but no item was produced. Each specific
            // requirement is turned back into an Item by ID and quantity, and any pending action
            // is cancelled.
            if (consumed && !crafted)
            {
                Engine.GlobalInventory.AddToInventory(specificRecipe.Select(s=>new Item(s.ID,s.Quantity)).ToArray());
                if (craftAction != null)
                {
                    craftAction.CancelAction();
                }
                if (operateAction != null)
                {
                    operateAction.CancelAction();
                }
            }
            // The status returns to Queued whether or not a refund happened.
            status = ItemStatus.Queued;
            craftSubmitted = false;
            submitted = false;
            craftingManager.SetEnd();
        }

        private void Craft()
        {
            // Without SendCraftCommand, the manager's own operate action runs for
            // OperationSeconds. Otherwise a CraftItemAction for ItemName is added to the manager's
            // object.
            if (!craftingManager.SendCraftCommand)
            {
                craftSubmitted = true;
                operateAction = ActionAdder.AddAction(craftingManager.gameObject, craftingManager.OperateAction);
                // Seconds are converted to milliseconds, so 5 seconds becomes 5000.
                operateAction.OverridePerformDelay(craftingManager.OperationSeconds * 1000);
                var cmd = new Command(operateAction,craftingManager.gameObject);                
                Engine.WorkAllocator.AddCommand(cmd);
                operateAction.ActionFinishedEvent += OnOperateFinished;
            }
            else
            {
                craftSubmitted = true;                
                craftAction = craftingManager.gameObject.AddComponent<CraftItemAction>();                        
                craftAction.SetCraftItemName(ItemName);
                var cmd = new Command(craftAction, craftingManager.gameObject);
                craftAction.ActionFinishedEvent += OnActionFinishedEvent;                
                // SendCraftCommand is always true in this branch, so only a non-empty
                // CustomCraftAction decides whether the tool requirement is dropped.
                if (craftingManager.SendCraftCommand && !string.IsNullOrEmpty(craftingManager.CustomCraftAction))
                {
                    craftAction.RemoveToolRequirement();
                    craftAction.SetCustomAction(craftingManager.CustomCraftAction);
                }                
                Engine.WorkAllocator.AddCommand(cmd);
            }
            
        }

        void OnOperateFinished(BaseAction action)
        {
            // Both finish paths add one of the crafted block to the global inventory, destroy the
            // finished action component, and set crafted for the next Update.
            Engine.GlobalInventory.AddToInventory(Engine.BlockManager.GetDefinition(ItemName, false).BlockID,1);
            crafted = true;
            UnityEngine.Object.Destroy(action);
        }

        void OnActionFinishedEvent(BaseAction action)
        {
            Engine.GlobalInventory.AddToInventory(Engine.BlockManager.GetDefinition(ItemName, false).BlockID, 1);            
            UnityEngine.Object.Destroy(action);
            crafted = true;
        }

        /// <summary>
        /// Name requirements are copied as they are. Category requirements are split into concrete
        /// item amounts drawn from simulatedCl, and each chosen amount is removed so the next
        /// GetItem sees what remains. Example: a category needs 5, and GetItem yields 3 of one item
        /// and then 4 of another; the result is (first, 3), then q = 2, then (second, 2) capped
        /// from 4, then q = 0.
        /// </summary>
        void CreateSpecificRecipe()
        {
            var rr = Engine.ObjectManager.GetRecipe(ItemName);
            Inventory simulatedCl = Engine.GlobalInventory.Clone();
            var list = new System.Collections.Generic.List<ResourceRequirement>();
            foreach (var r in rr)
            {
                switch (r.Mode)
                {
                    case ResourceMode.Name:
                        list.Add(r);
                        break;
                    case ResourceMode.Category:
                        var q = r.Quantity;
                        while (q != 0)
                        {
                            ushort itemId;
                            int quantity;
                            simulatedCl.GetItem(r, out itemId, out quantity);
                            if (quantity == 0)
                                throw new InvalidOperationException("Item sent to queue with no available resources");
                            if (quantity > q)
                                quantity = q;
                            var sr = new ResourceRequirement(itemId, quantity);
                            simulatedCl.RemoveItem(sr);
                            list.Add(sr);
                            q -= quantity;
                        }
                        break;
                }
            }
            specificRecipe = list.ToArray();
        }

        public void Reset()
        {
            // A request that has already crafted its item is left alone.
            if (crafted)
                return;
            if (craftSubmitted)
            {
                if (craftAction != null)
                    craftAction.CancelAction();
                craftAction = null;
                if (operateAction != null)
                {
                    // The handler is detached first, so a later finish of this action cannot mark
                    // the request crafted.
                    operateAction.ActionFinishedEvent -= OnOperateFinished;
                    operateAction.CancelAction();
                }
                operateAction = null;
                craftSubmitted = false;
            }
            if (submitted)
            {                
                submitted = false;
            }
            // Unlike CancelRequest, Reset refunds nothing; the resources stay consumed for the
            // next submission.
            status = ItemStatus.Queued;
        }
    }    
}
