/*
 * Serializable record tying a block to its nV value and meal type, read by FoodRegister through
 * FoodDatabase.
 */
using System;
using Assets.Code.BlockData;
using UnityEngine;
using Assets.Code.Game;
using Assets.Code.Utility;
using UnityEngine.Events;
using Assets.Code.Library;


namespace Assets.Code.Plants
{
    [Serializable]
    public class FoodDefinition
    {
        public Block block;
        public float nV;
        public MealType mealType;
    }
}
