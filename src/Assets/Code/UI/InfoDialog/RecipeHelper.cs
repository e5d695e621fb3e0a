/*
 * Static helpers that match a ResourceRequirement against the global inventory and block
 * definitions, either by block name or by category. They count matching stock, give an icon or
 * display name, and work out how many whole times a recipe could be made from current stock.
 */
using System.Linq;
using Assets.Code.Commands;
using Assets.Code.Utility;
using Assets.Code.Library;
using Assets.Code.Objects;
using UnityEngine;

namespace Assets.Code.UI.InfoDialog
{
    internal static class RecipeHelper
    {
        public static int GetResourceCount(ResourceRequirement recipeItem)
        {
            int count = 0;
            switch (recipeItem.Mode)
            {
                case ResourceMode.Name:
                    // Looks up each inventory block's definition and sums the quantities of those
                    // whose name matches. Modes other than Name and Category fall through and give
                    // 0.
                    count = Engine.GlobalInventory.Inventory.Where(i => Engine.BlockManager[i.Key.ID].Name == recipeItem.Name).Sum(i => i.Value);
                    break;
                case ResourceMode.Category:
                    count = Engine.GlobalInventory.Inventory.Where(i => Engine.BlockManager[i.Key.ID].Category == recipeItem.Category).Sum(i => i.Value);
                    break;
            }
            return count;
        }

        public static string GetRecipeIconName(ResourceRequirement recipeItem)
        {
            switch (recipeItem.Mode)
            {
                case ResourceMode.Name: return recipeItem.Name;
                // In category mode the category string is used directly as the icon name.
                case ResourceMode.Category: return recipeItem.Category;
                default:
                    throw new System.InvalidOperationException("Undefined ResourceMode");
            }
        }

        public static string GetRecipeFriendlyName(ResourceRequirement recipeItem)
        {
            switch (recipeItem.Mode)
            {
                // Only name mode looks up a definition; category mode shows the raw category
                // string.
                case ResourceMode.Name: return Engine.BlockManager.GetDefinition(recipeItem.Name, false).FriendlyName;
                case ResourceMode.Category: return recipeItem.Category;
                default:
                    throw new System.InvalidOperationException("Undefined ResourceMode");
            }
        }

        public static bool IsCraftable(ResourceRequirement[] rrs)
        {
            return Engine.GlobalInventory.HasResources(rrs);
        }

        public static int GetQtyCraftable(ResourceRequirement[] recipe)
        {
            // A copy of the global inventory is used up during counting, so the real stock is left
            // untouched.
            Inventory shadow = new Inventory();
            foreach (var item in Engine.GlobalInventory.Inventory)
            {
                shadow.Add(item.Key,item.Value);
            }

            int iterations = 0;
            bool iterate = true;
            while (iterate)
            {
                // Each pass removes one full set of the recipe, one unit at a time, until the copy
                // can no longer cover it. For example, 7 units against a recipe needing 2 gives 3.
                iterate = shadow.HasAllResources(recipe);
                if (iterate)
                {
                    iterations++;
                    //yank the shadow items
                    foreach (var item in recipe)
                    {
                        for (int i = 0; i < item.Quantity; i++)
                        {
                            shadow.RemoveItem(item.Clone(1));
                        }
                    }
                }
            }


            return iterations;
        }
    }
}
