/*
 * Creates the action component that matches an ActionType. AddAction switches on the type,
 * attaches the matching BaseAction subclass to the given GameObject and returns it, so callers get
 * a working component without naming the concrete class.
 */
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    public static class ActionAdder
    {
        /// <summary>
        /// Each call adds a new component, so calling twice with the same type on one GameObject
        /// leaves two actions of that type on it. AddComponent runs Awake on an active GameObject,
        /// and BaseAction.Awake calls Init, so the returned action already has its priority, type
        /// and flags set.
        /// </summary>
        public static BaseAction AddAction(GameObject go, ActionType action)
        {
            switch (action)
            {
                case ActionType.AnimalDie:
                    return go.AddComponent<AnimalDieAction>();

                case ActionType.AnimalEat:
                    return go.AddComponent<AnimalEatAction>();

                case ActionType.Chop:
                    return go.AddComponent<ChopAction>();

                case ActionType.Die:
                    return go.AddComponent<DieAction>();

                case ActionType.Eat:
                    return go.AddComponent<EatAction>();

                case ActionType.Herd:
                    return go.AddComponent<HerdAction>();

                case ActionType.KillAnimal:
                    return go.AddComponent<KillAnimalAction>();

                case ActionType.Mine:
                    return go.AddComponent<MineAction>();

                case ActionType.Plant:
                    return go.AddComponent<PlantAction>();

                case ActionType.Sleep:
                    return go.AddComponent<SleepAction>();

                case ActionType.TreeFall:
                    return go.AddComponent<TreeFallAction>();

                case ActionType.Till:
                    return go.AddComponent<TillAction>();

                case ActionType.Harvest:
                    return go.AddComponent<HarvestAction>();

                case ActionType.CraftItem:
                    return go.AddComponent<CraftItemAction>();

                case ActionType.Collect:
                    return go.AddComponent<CollectAction>();

                case ActionType.AssignBed:
                    return go.AddComponent<AssignBedAction>();

                case ActionType.RemoveObject:
                    return go.AddComponent<RemoveObjectAction>();

                case ActionType.Milk:
                    return go.AddComponent<MilkAction>();

                case ActionType.Shear:
                    return go.AddComponent<ShearAction>();

                case ActionType.Operate:
                    return go.AddComponent<OperateAction>();

                case ActionType.Cook:
                    return go.AddComponent<CookAction>();

                case ActionType.Research:
                    return go.AddComponent<ResearchAction>();

                case ActionType.Attack:
                    return go.AddComponent<AttackAction>();

                // Any ActionType without a case above, such as Carry or FormRelationship, ends
                // here and throws instead of returning null, so a new action class needs its own
                // case in this switch.
                default:
                    throw new UnityException("Undefined Action: " + action.ToString());
            }
        }
    }
}
