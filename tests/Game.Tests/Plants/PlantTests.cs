/*
 * Drives a crop's lifecycle through the plant controller in a fresh colony world. Sowing registers
 * the plant at its ground cell. Time or forced calls move its stage index and swap its single
 * stage-model child. Damage lowers its health until the plant is destroyed and unregistered, and a
 * seed yield adds a block definition.
 */
using System.Linq;
using Assets.Code.Commands.Actions;
using Assets.Code.Plants;
using Assets.Code.Utility;
using UnityEngine;
using Xunit;

namespace Game.Tests.Plants
{
    [Collection("Player")]
    public class PlantTests
    {
        [Fact]
        public void PlantGrowsThroughItsStagesToAHarvestableCrop()
        {
            World.Colony();
            var at = World.Ground(3, 3);
            var plant = Garden.Sow(Garden.Crop("Carrot"), at);
            Assert.Same(plant, PlantMasterController.Instance.GetPlantAt(at));
            Assert.Equal(0, plant.CurrentStage);
            // Unity names an instantiated copy after its prefab with "(Clone)" appended, so the
            // first child is the stage-0 model.
            Assert.Equal(plant.PlantStages[0].name + "(Clone)", plant.transform.GetChild(0).name);

            Time.timeScale = 50f;
            // At time scale 50 growth gets at most 800 frames and the loop stops once the plant is
            // complete, so a slow crop fails the assertion below instead of hanging.
            for (int i = 0; i < 800 && !plant.Complete; i++) UnityPlayer.Frame();
            Assert.True(plant.Complete);
            Assert.Equal(1, plant.transform.childCount);
            Assert.NotNull(plant.GetComponentInChildren<HarvestAction>());
        }

        [Fact]
        public void StagesFollowForcedGrowthDamageAndHaltedGrowth()
        {
            World.Colony();
            var plant = Garden.Sow(Garden.Crop("Carrot"), World.Ground(4, 3));
            // With growth switched off, 100 frames at time scale 50 must leave the stage at 0.
            plant.ToggleGrow(false);
            Time.timeScale = 50f;
            UnityPlayer.Frames(100);
            Assert.Equal(0, plant.CurrentStage);

            plant.ForceUnGrow();
            Assert.Equal(0, plant.CurrentStage);
            // Un-growing at stage 0 stays at 0, and three forced growths from 0 end at 2, so the
            // stage is expected to hold at its last index.
            plant.ForceGrow();
            plant.ForceGrow();
            plant.ForceGrow();
            Assert.Equal(2, plant.CurrentStage);
            plant.ForceUnGrow();
            UnityPlayer.Frame();
            Assert.Equal(1, plant.CurrentStage);
            Assert.Equal(1, plant.transform.childCount);

            plant.SetHarvestable(false);
            plant.SetComplete();
            plant.ToggleGrow(true);
            UnityPlayer.Frame();
            // SetStage(2) on a completed plant with harvesting off must not add a HarvestAction.
            plant.SetStage(2);
            UnityPlayer.Frame();
            Assert.Null(plant.GetComponentInChildren<HarvestAction>());

            plant.ApplyDamage(0.4f);
            // 0.4 damage leaves 0.6 of full health, checked to three decimals, and the further 0.6
            // brings the total to 1.0.
            Assert.Equal(0.6f, plant.ComputeHealth(), 3);
            plant.ApplyDamage(0.6f);
            UnityPlayer.Frame();
            // Unity's overloaded equality makes a destroyed object compare equal to null, which is
            // how the plant's removal shows.
            Assert.True(plant == null);
            Assert.Null(PlantMasterController.Instance.GetPlantAt(World.Ground(4, 3)));
        }

        [Fact]
        public void SeedsOfAPlantBecomeABlock()
        {
            World.Colony();
            var plant = Garden.Sow(Garden.Crop("Carrot"), World.Ground(4, 3));
            plant.SeedYield = new Yield { blockName = "Pumpkin Seed", qty = 1 };
            Assert.False(Engine.BlockManager.IsBlockDefinition("Pumpkin Seed"));
            plant.RegisterSeeds();
            // The repeated call checks that registering the same seed twice neither fails nor
            // changes the definition.
            plant.RegisterSeeds();
            Assert.Equal(Assets.Code.BlockData.ItemType.Seed, Engine.BlockManager.GetDefinition("Pumpkin Seed").ItemType);
        }
    }
}
