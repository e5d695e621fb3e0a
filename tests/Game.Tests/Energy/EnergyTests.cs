/*
 * Exercises the energy network in a running colony: producers whose EnergyStorage sends, consumers
 * that report IsPowered, and batteries that both take and send. Helpers build these objects in
 * three ways: from bare components with private fields set through Wiring (Generator, Machine,
 * Battery), from the game's own prefabs (Made), or by placing them through the building bar as a
 * player does (Place). Each test then lets game time pass with Folk.Seconds or World.Until and
 * checks power, stored and sent energy, generation rates, and the visuals and UI that follow them.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Energy;
using Assets.Code.Forge;
using Assets.Code.UI.BuildingTaskbar;
using Assets.Code.Utility;
using Assets.Code.World;
using Game.Tests.Building;
using Game.Tests.Kin;
using Host;
using UnityEngine;
using UnityEngine.UI;
using UnityStandardAssets.Utility;
using Xunit;

namespace Game.Tests.Energy
{
    [Collection("Player")]
    public class EnergyTests
    {
        /// <summary>A generator as its prefab is made: a sending producer store and the producer, with what else it carries.</summary>
        static EnergyProducer Generator(Vector3 at, float eps, params System.Type[] more)
        {
            return Generator(at, eps, null, more);
        }

        static EnergyProducer Generator(Vector3 at, float eps, System.Action<GameObject> setup, params System.Type[] more)
        {
            // Folk.Thing adds EnergyStorage and EnergyProducer first and any extra types after
            // them. The optional setup lets a caller set fields on the new object, as the hydro
            // and coal tests do.
            var go = Folk.Thing("Generator", at, setup, new[] { typeof(EnergyStorage), typeof(EnergyProducer) }.Concat(more).ToArray());
            var storage = go.GetComponent<EnergyStorage>();
            // The storage sends energy out, counts as a producer and holds up to 100.
            Wiring.Set(storage, "flow", FlowMethod.Send);
            Wiring.Set(storage, "energyMachineType", EnergyMachineType.Producer);
            Wiring.Set(storage, "totalStorageEnergy", 100f);
            var producer = go.GetComponent<EnergyProducer>();
            // generateEPS is the output at full rate, and GenerationRate 1 starts at full rate. A
            // generator of 10 offers 10 per second until a component such as SolarPanel lowers the
            // rate.
            Wiring.Set(producer, "generateEPS", eps);
            producer.GenerationRate = 1;
            return producer;
        }

        static EnergyConsumer Machine(Vector3 at, float eps)
        {
            var consumer = Folk.Thing("Machine", at, typeof(EnergyConsumer)).GetComponent<EnergyConsumer>();
            // The consumer draws inputEPS per second; the tests use 5, half of a generator of 10.
            Wiring.Set(consumer, "energyMachineType", EnergyMachineType.Consumer);
            Wiring.Set(consumer, "inputEPS", eps);
            return consumer;
        }

        static EnergyStorage Battery(Vector3 at)
        {
            var battery = Folk.Thing("Battery", at, typeof(EnergyStorage)).GetComponent<EnergyStorage>();
            // A battery flows both ways, holds up to 1000 and has an inputEPS of 20.
            Wiring.Set(battery, "flow", FlowMethod.Both);
            Wiring.Set(battery, "energyMachineType", EnergyMachineType.Storage);
            Wiring.Set(battery, "totalStorageEnergy", 1000f);
            Wiring.Set(battery, "inputEPS", 20f);
            return battery;
        }

        /// <summary>An energy object placed as a player does: the Build button, objects, its icon, a click on the ground at x, z.</summary>
        static GameObject Place(string name, int x, int z)
        {
            // The camera is aimed at the ground at x, z before the building bar opens, so the
            // later click lands there.
            var ground = World.Ground(x, z);
            Tool.View(ground.ToVector3(), 0, 89, 14);
            var bar = Tool.OpenBuilding();
            Tool.Tap(bar, "objects");
            Tool.Pick(bar, name);
            UnityPlayer.Frames(60); // the camera settles on the ground's height
            // Aims at the top of the block one below the ground coordinate, clicks to place, then
            // closes the bar.
            Tool.AimTop(ground + Coordinate.Down);
            Tool.Click();
            Tool.Tap(bar, "quitButton");
            // Unity names a prefab's instance with a (Clone) suffix. Single fails if placing made
            // no object of that name or more than one.
            return Engine.ObjectTracker.TrackedObjects.Single(g => g != null && g.name == name + "(Clone)");
        }

        [Fact]
        public void AWindTurbineChargesABatteryThatPowersAFenceOutOfItsReach()
        {
            var save = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                Ui.LoadedGame(save);
                // Turbine at x -20, battery at 0 and fence at 20: the turbine's energy can reach
                // the fence only through the battery between them.
                var turbine = Place("WindTurbine", -20, 0).GetComponent<EnergyStorage>();
                var battery = Place("Battery", 0, 0).GetComponent<EnergyStorage>();
                var fence = Place("ElectricFence", 20, 0).GetComponent<EnergyConsumer>();
                Assert.True((fence.transform.position - turbine.transform.position).magnitude > 32); // beyond their two ranges of 16

                // After the fence is powered, just over a second passes so the per-second counters
                // cover a full second of the battery both taking and giving.
                Assert.True(World.Until(() => fence.IsPowered, 3000));
                Folk.Seconds(1.1f);
                Assert.True(battery.EnergyReceivedLastSecond > 0);
                Assert.True(battery.EnergySentLastSecond > 0);
                // The HUD: stored of the capacity of the turbine and the battery; made against the fence's need.
                var texts = Ui.Texts(Object.FindObjectOfType<Assets.Code.UI.QuantityPanel>().transform);
                // The != checks rule out a reading of zero stored energy or zero made energy.
                Assert.Contains(texts, t => t.EndsWith(" pU/1100 pU") && t != "0 pU/1100 pU");
                Assert.Contains(texts, t => t.EndsWith(" pU/2 pU") && t != "0 pU/2 pU");
                Assert.Empty(World.Errors);
            }
            finally
            {
                Ui.DeleteSave(save);
            }
        }

        [Fact]
        public void MachinesInRangeOfAGeneratorArePowered()
        {
            World.Colony();
            // A generator of 10 at the origin, with machines of 5 at x 20 and x 40; only the
            // nearer one is in reach.
            var generator = Generator(Vector3.zero, 10);
            var near = Machine(new Vector3(20, 0, 0), 5);
            var far = Machine(new Vector3(40, 0, 0), 5);
            Folk.Seconds(3);

            Assert.True(near.IsPowered);
            Assert.False(far.IsPowered);
            // The generator sends only what the one powered machine draws, about 5 of its 10 per
            // second, within 0.1 either way.
            Assert.InRange(generator.GetComponent<EnergyStorage>().EnergySentLastSecond, 4.9f, 5.1f);
            Assert.InRange(near.EnergyReceivedLastSecond, 4.9f, 5.1f);

            // A machine moved out of range loses its power.
            near.transform.position = new Vector3(60, 0, 0);
            Folk.Seconds(3);
            Assert.False(near.IsPowered);
        }

        [Fact]
        public void BatteriesChargeFromGeneratorsOnlyAndPowerMachines()
        {
            World.Colony();
            var battery = Battery(Vector3.zero);
            // A second battery 2 away already holds 500, yet the empty one stays at 0 after 3 s,
            // so batteries don't charge one another.
            var other = Battery(new Vector3(2, 0, 0));
            Wiring.Set(other, "currentStorageEnergy", 500f);
            Folk.Seconds(3);
            Assert.Equal(0f, battery.StoredEnergy);

            // A generator of 10 at x -20 then charges the battery. In 3 s at no more than 10 per
            // second it gains at most 30, and the check allows 10 to 30.
            var generator = Generator(new Vector3(-20, 0, 0), 10);
            Folk.Seconds(3);
            Assert.InRange(battery.StoredEnergy, 10f, 30f);

            // Without the generator, a machine draws on the batteries.
            Object.Destroy(generator.gameObject);
            // With the generator destroyed, the machine at x 20 must still be powered, and at
            // least one battery must have sent energy.
            var machine = Machine(new Vector3(20, 0, 0), 5);
            Folk.Seconds(3);
            Assert.True(machine.IsPowered);
            Assert.True(battery.EnergySentLastSecond + other.EnergySentLastSecond > 0);
        }

        [Fact]
        public void AGeneratorBurnsFuelAndStopsWithoutIt()
        {
            World.Colony();
            var generator = Generator(Vector3.zero, 10);
            // The fuel is a Coal requirement. Taking 97 coal from the global inventory leaves so
            // little that it is used up within 3.5 s, as the count of 0 shows.
            Wiring.Set(generator, "fuel", new Assets.Code.Commands.ResourceRequirement("Coal", false, 1));
            var machine = Machine(new Vector3(5, 0, 0), 5);
            Engine.GlobalInventory.TakeItem("Coal", 97);
            Folk.Seconds(3.5f);
            Assert.True(machine.IsPowered);
            Assert.Equal(0, Engine.GlobalInventory.ItemCount("Coal"));

            // Four more seconds without coal drop the rate to 0, and the machine loses power.
            Folk.Seconds(4);
            Assert.Equal(0f, generator.GenerationRate);
            Assert.False(machine.IsPowered);
        }

        [Fact]
        public void ACoalPlantWithNothingToPowerIdles()
        {
            World.Colony();
            // Two coal plant prefabs 80 apart, with a machine only beside the one at x 40. The
            // lone plant stays at rate 0 while the loaded one runs above 0.
            var idle = Made("CoalPowerPlant", new Vector3(-40, 0, 0)).GetComponent<EnergyProducer>();
            var loaded = Made("CoalPowerPlant", new Vector3(40, 0, 0)).GetComponent<EnergyProducer>();
            var machine = Machine(new Vector3(45, 0, 0), 5);
            Folk.Seconds(6);
            Assert.Equal(0f, idle.GenerationRate);
            Assert.True(machine.IsPowered);
            Assert.True(loaded.GenerationRate > 0);
        }

        /// <summary>An energy object's prefab (the object database's) made at a place, as the game instantiates a placed object.</summary>
        static GameObject Made(string name, Vector3 at)
        {
            // CreateBlock makes the block for the name, and ObjectManager returns that block's
            // prefab, which is instantiated and then moved.
            var go = Object.Instantiate(Engine.ObjectManager.GetPrefab(Engine.BlockManager.CreateBlock(name)));
            go.transform.position = at;
            return go;
        }

        [Fact]
        public void AWindTurbineTurnsWithTheWind()
        {
            World.Colony();
            var turbine = Made("WindTurbine", Vector3.zero);
            var producer = turbine.GetComponent<EnergyProducer>();
            var rotor = turbine.GetComponentInChildren<AutoMoveAndRotate>();
            // After 6 s the rate equals the wind speed, and the rotor turns at 150 degrees per
            // second per unit of wind (wind 0.4 gives 60). The turbine's own storage holds between
            // 1 and 100.
            Folk.Seconds(6);

            var wind = Object.FindObjectOfType<Wind>();
            Assert.InRange(wind.WindSpeed, 0.05f, 1f);
            Assert.Equal(wind.WindSpeed, producer.GenerationRate);
            Assert.Equal(150 * wind.WindSpeed, rotor.rotateDegreesPerSecond.value.z, 3);
            Assert.InRange(turbine.GetComponent<EnergyStorage>().StoredEnergy, 1f, 100f);
        }

        [Fact]
        public void SolarPanelsNeedDaylightAClearSkyAndNoRoof()
        {
            World.Colony();
            var at = World.Ground(0, 0);
            // A generator of 10 with SolarPanel on the ground at 0, 0. Each check waits 2.1 s,
            // just past the panel's two-second look at the sky.
            var panel = Generator(at.ToVector3(), 10, typeof(SolarPanel));
            var weather = Object.FindObjectOfType<Weather>();
            var sky = Object.FindObjectOfType<TOD_Sky>();
            Folk.Seconds(2.1f);
            Assert.Equal(1f, panel.GenerationRate);

            // Overcast halves the rate from 1 to 0.5.
            weather.DebugSetWeather(WeatherType.Overcast);
            Folk.Seconds(2.1f);
            Assert.Equal(0.5f, panel.GenerationRate);

            weather.DebugSetWeather(WeatherType.Sunny);
            // Back to Sunny, the hour 21 brings the rate to 0.
            sky.Cycle.Hour = 21;
            Folk.Seconds(2.1f);
            Assert.Equal(0f, panel.GenerationRate);

            sky.Cycle.Hour = 12;
            // Stone three blocks above the ground cell acts as a roof. With the hour back at 12,
            // only the roof can stop the panel.
            Engine.TerrainEntity[at + Coordinate.Up + Coordinate.Up + Coordinate.Up] = Engine.BlockManager.CreateBlock("Stone1");
            Folk.Seconds(2.1f);
            Assert.Equal(0f, panel.GenerationRate);
        }

        [Fact]
        public void AHydroPlantRunsOnlyBesideTheOcean()
        {
            World.Colony();
            var at = World.Ground(0, 0);
            var warning = new GameObject("WaterWarning");
            // HydroPowerPlant is found by name through Make.T, and setup hands it the warning
            // object to show or hide.
            var plant = Generator(at.ToVector3(), 10, go => Wiring.Set(go.GetComponent(Make.T("HydroPowerPlant")), "waterWarning", warning), Make.T("HydroPowerPlant"));
            // Each check waits 10.1 s. With no ocean beside the plant, the rate is 0 and the
            // warning is shown.
            Folk.Seconds(10.1f);
            Assert.Equal(0f, plant.GenerationRate);
            Assert.True(warning.activeSelf);

            // An Ocean block one to the right of the ground cell makes the rate 1 and hides the
            // warning.
            Engine.TerrainEntity[at + Coordinate.Right] = Engine.BlockManager.CreateBlock("Ocean");
            Folk.Seconds(10.1f);
            Assert.Equal(1f, plant.GenerationRate);
            Assert.False(warning.activeSelf);
        }

        [Fact]
        public void ANuclearPlantChargesABattery()
        {
            World.Colony();
            // A nuclear plant prefab at ground 0, 0, with a battery 3 away, must store energy
            // within 3 s.
            Made("NuclearPowerPlant", World.Ground(0, 0).ToVector3());
            var battery = Battery(World.Ground(3, 0).ToVector3());
            Folk.Seconds(3);
            Assert.True(battery.StoredEnergy > 0);
        }

        [Fact]
        public void ANuclearPlantMakesKinSickAndCoalSmokes()
        {
            World.Colony();
            var kin = Folk.Spawn(1)[0];
            // A smoke system set to 40 is handed to a CoalPowerPlant. Right after creation the
            // plant has set the rate to 0, and after 5.1 s of running it is back at 40.
            var smoke = new GameObject("Smoke").AddComponent<ParticleSystem>();
            var emission = smoke.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(40);
            Generator(new Vector3(30, 0, 0), 10, go => Wiring.Set(go.GetComponent<CoalPowerPlant>(), "_smokeParticleSystems", new[] { smoke }), typeof(CoalPowerPlant));
            Assert.Equal(0f, smoke.emission.rateOverTime.constantMax);
            Folk.Seconds(5.1f);
            Assert.Equal(40f, smoke.emission.rateOverTime.constantMax);

            // Within a second of a nuclear generator appearing at x -30, the kin is sick and its
            // hunger modifier is 0.5.
            Generator(new Vector3(-30, 0, 0), 10, typeof(NuclearPowerPlant));
            Folk.Seconds(1);
            Assert.True(kin.Disease.IsSick);
            Assert.Equal(0.5f, kin.Disease.ComputeHungerModifier(), 3);
        }

        [Fact]
        public void ThePowerDialogRangeAndCountersShowAnObjectsEnergy()
        {
            World.Colony();
            var panel = Made("SolarPanel", World.Ground(0, 0).ToVector3());
            // EnergyRange is the child whose Projector shows the panel's reach; its material is
            // checked by name.
            var range = panel.transform.Find("EnergyRange");
            Folk.Seconds(3.1f); // the panel first looks at the sky where it was made, then every 2 s
            Assert.Equal("TransmittingOn", range.GetComponent<Projector>().material.name);
            Made("ElectricFence", World.Ground(3, 0).ToVector3());
            Folk.Seconds(2.1f);

            // The dialog a selected energy object opens (Selection2D.LaunchUI), its range shown meanwhile.
            var builder = panel.GetComponent<Assets.Code.UI.InfoDialog.PowerInfoBuilder>();
            var ui = Engine.Canvas.transform.Find("UserInterface");
            // SetReferences gives the builder its UI parent and an object holder before Build. The
            // newest child of UserInterface is then the card it made.
            builder.SetReferences(ui, new GameObject("ObjectHolder").transform);
            builder.Build();
            UnityPlayer.Frame();
            Assert.True(range.gameObject.activeSelf);
            var card = ui.Cast<Transform>().Last();
            var texts = card.GetComponentsInChildren<Text>(true).Select(t => t.text).ToList();
            Assert.Contains("Energy Generation (pU/Sec)", texts);
            // The card shows a generation of 10.0 and Running. Pressing Control, the second
            // button, and then Stop/Start makes the producer non-operational and shows 0.0.
            Assert.Contains("10.0", texts);
            Assert.Contains("Running", texts);
            Assert.Equal(new[] { "Info", "Control" }, card.Find("ButtonsPanel").GetComponentsInChildren<Text>().Select(t => t.text));
            card.Find("ButtonsPanel").GetChild(1).GetComponent<Button>().onClick.Invoke();
            card.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>().text == "Stop/Start").onClick.Invoke();
            UnityPlayer.Frame();
            Assert.False(panel.GetComponent<EnergyProducer>().Operational);
            Assert.Contains("0.0", card.GetComponentsInChildren<Text>(true).Select(t => t.text));
            // Destroying the builder's dialog hides the range again.
            builder.Destroy();
            Assert.False(range.gameObject.activeSelf);

            // The counters the prefab editor hides, as a new game shows them: stored of capacity, made of needed.
            panel.GetComponent<EnergyProducer>().Operational = true;
            var counters = ui.Find("QuantityPanel");
            counters.gameObject.SetActive(true);
            Folk.Seconds(1.1f);
            var shown = counters.GetComponentsInChildren<Text>().Select(t => t.text).ToList();
            // With the panel running and the fence placed, the counters read 10 made of 2 needed,
            // plus some stored amount against the panel's capacity of 100.
            Assert.Contains("10 pU/2 pU", shown);
            Assert.Contains(shown, t => t.EndsWith(" pU/100 pU"));
        }

        [Fact]
        public void AnElectricFencePulsesOnlyWhilePowered()
        {
            World.Colony();
            var fence = Made("ElectricFence", World.Ground(3, 0).ToVector3());
            // The wire's emission colour shows the fence's state, black while unpowered.
            var wire = fence.transform.Find("RotationPoint").Find("Wire").GetComponent<MeshRenderer>();
            Folk.Seconds(2);
            Assert.False(fence.GetComponent<EnergyConsumer>().IsPowered);
            Assert.Equal(Color.black, wire.material.GetColor("_EmissionColor"));

            Made("SolarPanel", World.Ground(0, 0).ToVector3());
            // Once a solar panel nearby powers the fence, the wire's material becomes realtime
            // emissive and its emission colour changes within 0.1 s, so it pulses rather than
            // staying lit.
            Assert.True(World.Until(() => fence.GetComponent<EnergyConsumer>().IsPowered, 600));
            Assert.Equal(MaterialGlobalIlluminationFlags.RealtimeEmissive, wire.material.globalIlluminationFlags);
            var glow = wire.material.GetColor("_EmissionColor");
            Folk.Seconds(0.1f);
            Assert.NotEqual(glow, wire.material.GetColor("_EmissionColor"));
        }
    }
}
