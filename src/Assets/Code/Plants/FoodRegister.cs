/*
 * Answers food questions about a block by looking it up in FoodDatabase: GetNV returns the
 * definition's nV, or 0 when the block has no entry, and GetMealType returns the meal type's name,
 * or "Undefined" when it has none.
 */
using Assets.Code.BlockData;
using Assets.Code.Game;
using Assets.Code.Utility;
using System;
using UnityEngine;


namespace Assets.Code.Plants
{
    public class FoodRegister : MonoBehaviour
    {
        // N.V. table - database
        public FoodDatabase FoodDatabase = new FoodDatabase();

        // Get food value from block
        public float GetNV(Block block)
        {
            float nv = 0f;

            FoodDefinition definition = null;

            if (FoodDatabase.TryGetValue(block, out definition))
            {
                nv = definition.nV;
            }

            return nv;
        }

        // Get Food Type from block
        public string GetMealType(Block block)
        {
            string mealType = "Undefined";

            FoodDefinition definition = null;

            if (FoodDatabase.TryGetValue(block, out definition))
            {
                mealType = definition.mealType.ToString();
            }

            return mealType;
        }
    }
}
