/*
 * Checks food: FoodRegister rates blocks by meal type and nutrition, and QuantityPanel sums the
 * nutrition held in the global inventory. A hungry Kin takes the better meal in stock and eats at
 * a placed table while holding one of its two chairs.
 */
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Commands.Actions;
using Assets.Code.Objects;
using Assets.Code.Plants;
using Assets.Code.UI;
using Assets.Code.Utility;
using Game.Tests.Work;
using Host;
using UnityEngine;
using Xunit;

namespace Game.Tests.Plants
{
    [Collection("Player")]
    public class FoodTests
    {
        /// <summary>A placed table of the object database (two chairs beside it), as the builder places it.</summary>
        static Table Table(Coordinate at)
        {
            var go = Object.Instantiate(Engine.ObjectManager.GetPrefabFromName("Table"));
            go.transform.position = at.ToVector3();
            Engine.ObjectTracker.TrackObject(go);
            return go.GetComponent<Table>();
        }

        [Fact]
        public void StoredFoodAddsUpToItsNutrition()
        {
            World.Colony();
            var register = Engine.FoodRegister;
            var carrot = Engine.BlockManager.CreateBlock("Carrot");
            var pie = Engine.BlockManager.CreateBlock("ChickenPotPie");
            Assert.Equal("Raw", register.GetMealType(carrot));
            Assert.Equal("Gourmet", register.GetMealType(pie));
            Assert.True(register.GetNV(pie) > register.GetNV(carrot));
            // A block that is not food has no nutrition and the meal type "Undefined".
            Assert.Equal(0f, register.GetNV(Engine.BlockManager.CreateBlock("Pick")));
            Assert.Equal("Undefined", register.GetMealType(Engine.BlockManager.CreateBlock("Pick")));

            var before = QuantityPanel.ComputeTotalNV();
            Engine.GlobalInventory.AddToInventory("Carrot", 3);
            Engine.GlobalInventory.AddToInventory("Pick", 5);
            // Three carrots add 3 times NV(carrot) and the five picks add nothing, compared to
            // three decimal places.
            Assert.Equal(before + 3 * register.GetNV(carrot), QuantityPanel.ComputeTotalNV(), 3);
        }

        [Fact]
        public void HungryKinEatsTheBestMealAtAFreeTable()
        {
            World.Colony();
            var kin = Colony.Settle(1)[0];
            var table = Table(kin.transform.position.ToCoordinate() + new Coordinate(2, 0, 0));
            Engine.GlobalInventory.AddToInventory("Carrot", 4);
            var pies = World.Stock("ChickenPotPie");
            var carrots = World.Stock("Carrot");
            // A time since eaten of 86400 makes the Kin hungry at once, and ten times speed
            // shortens the waits.
            Wiring.Set(kin.Health, "_timeSinceEaten", 86400f);
            Time.timeScale = 10f;

            Assert.True(World.Until(() => kin.GetComponent<EatAction>() != null, 200));
            // One pie is used and no carrot, so the higher-nutrition meal was chosen.
            Assert.Equal(pies - 1, World.Stock("ChickenPotPie"));
            Assert.Equal(carrots, World.Stock("Carrot"));
            Assert.Equal(1f, kin.Health.Hunger);
            // One reservation still succeeds and a second fails, so the Kin holds the other chair.
            Assert.True(table.ReserveChair(out GameObject other));
            Assert.False(table.ReserveChair(out _));
            table.ReleaseChair(other);
            // Removing the table is disabled while it is in use.
            Assert.Contains(table.GetComponent<ContextActions>().DisabledActions, d => d.ActionType == ActionType.RemoveObject);

            Assert.True(World.Until(() => kin.GetComponent<EatAction>() == null, 1000));
            Assert.True(table.ReserveChair(out GameObject chair));
            // Releasing an object that is not one of the table's chairs throws.
            Assert.Throws<System.InvalidOperationException>(() => table.ReleaseChair(new GameObject("Stool")));
        }
    }
}
