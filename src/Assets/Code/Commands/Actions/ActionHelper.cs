/*
 * Holds a display name and an animation name for every ActionType. The static constructor builds
 * both tables once from a few explicit overrides plus each enum value's own name, and BaseAction's
 * FriendlyName and ActionAnimationName read them.
 */
using System;
using System.Collections.Generic;

namespace Assets.Code.Commands.Actions
{
    public static class ActionHelper
    {
        private static readonly Dictionary<ActionType, string> friendlyNames;
        private static readonly Dictionary<ActionType, string> actionAnimationNames;

        static ActionHelper()
        {
            // Only these types get a custom label; for example Chop keeps "Chop" while KillAnimal
            // shows as "Hunt".
            friendlyNames = new Dictionary<ActionType, string>
            {
                {ActionType.AssignBed, "Allocate Bed"},
                {ActionType.Chop, "Chop"},
                {ActionType.Collect, "Get Items"},
                {ActionType.CraftItem, "Craft Items"},
                {ActionType.Herd, "Shepherd"},
                {ActionType.KillAnimal, "Hunt"},
                {ActionType.Milk, "Get Milk"},
                {ActionType.Plant, "Plant Seed"},
                {ActionType.RemoveObject, "Remove"},
                {ActionType.Till, "Till Soil"},
                {ActionType.Operate, "Operate Machine"},
                {ActionType.Cook, "Cooking"},
                {ActionType.FormRelationship, "Falling in love"},
                {ActionType.Research, "Research"},
            };

            actionAnimationNames = new Dictionary<ActionType, string>
            {
                {ActionType.Collect, "Retrieve"},
                {ActionType.RemoveObject, "Build"},
            };

            // Gives every enum value without an override its own name, so Sleep maps to "Sleep" in
            // both tables and the getters below find every declared value. The ContainsKey checks
            // keep the overrides from being replaced or added twice.
            foreach (ActionType action in (ActionType[])Enum.GetValues(typeof(ActionType)))
            {
                if (!friendlyNames.ContainsKey(action))
                {
                    friendlyNames.Add(action, action.ToString());
                }

                if (!actionAnimationNames.ContainsKey(action))
                {
                    actionAnimationNames.Add(action, action.ToString());
                }
            }
        }

        public static string GetFriendlyName(ActionType at)
        {
            return friendlyNames[at];
        }

        public static string GetActionAnimationName(ActionType at)
        {
            return actionAnimationNames[at];
        }
    }
}
