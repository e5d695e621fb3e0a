using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Game;
using Assets.Code.Utility;
using Assets.Code.UI;
using Host;
using UnityEngine;

namespace Game.Tests.Work
{
    /// <summary>Helpers of the tests of work, paths, zones, plants and animals (their world is World.Colony).</summary>
    public static class Colony
    {
        /// <summary>A designation of one block, made as SelectionManager.CreateWork makes it: a command target with the action and its workplaces.</summary>
        public static Command Designate(ActionType type, Coordinate at)
        {
            var target = Object.Instantiate(Resources.Load<GameObject>("Command Target"));
            var action = ActionAdder.AddAction(target, type);
            target.transform.position = at.ToVector3();
            var workPlace = target.AddComponent<WorkPlace>();
            // The cube from -1 to 1 holds 27 cells. Leaving out the block itself and the cell
            // above it gives 25 work spots.
            foreach (var c in new CubicIterator(-Coordinate.One, Coordinate.One))
                if (c != Coordinate.Zero && c != Coordinate.Up) workPlace.AddLocation(c);
            var command = new Command(action, target);
            // Until the command is registered with the allocator, no Kin is handed it.
            Engine.WorkAllocator.AddCommand(command);
            return command;
        }

        /// <summary>What ticking a work type in the work-allocation matrix does: the work allowed, its tool on the Kin's tool belt.</summary>
        public static void Allocate(KinInfo kin, KinInfo.WorkType work, string tool)
        {
            kin.SetWorkable(work, true);
            // A null tool allows the work without adding anything to the Kin's "Tool" belt.
            if (tool != null) kin.gameObject.FindChild("Tool", true).GetComponent<Burden>().AddToInventory(tool, 1);
        }

        /// <summary>A property of one of the game's internal classes (Milk, Wool, Predator...), which the tests reach by name.</summary>
        public static T Prop<T>(object target, string name)
        {
            // Finds public and non-public instance properties. It throws when no property has that
            // name or its value is not a T.
            return (T)target.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>What a new game does once its world is made (Controls.NewGameControls): the starting Kin and items.</summary>
        public static KinInfo[] Settle(int kin = 1)
        {
            // Set before NewGameControls reads it, so the game starts with that many Kin.
            Wiring.Set(Engine.GameManager, "startingKin", kin);
            Controls.Instance.NewGameControls();
            // With 10 starting items this runs 12 frames, two past the last item.
            UnityPlayer.Frames(Engine.GlobalInventory.InitialInventoryBlockNames.Count + 2); // the items come in one a frame
            return KinInfo.AllKinInfo.ToArray();
        }
    }
}
