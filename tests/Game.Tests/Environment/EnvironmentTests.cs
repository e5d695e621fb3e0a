/*
 * Integration tests for the environment systems of a colony: weather set by chat and changed on a
 * timer, wind easing between speeds, the day clock, Kin arriving through portals, and the
 * starvation event that strips non-cooking work. Each test begins with World.Colony(). It then
 * forces a private timer past its threshold with Wiring.Set and advances play with
 * UnityPlayer.Frame or Folk.Seconds. Finally it checks the outcome the player would see: a chat
 * reply, a spawned Kin, a sky setting or a queue.
 */
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Commands;
using Assets.Code.Game;
using Assets.Code.Commands.Actions;
using Assets.Code.Objects;
using Assets.Code.UI;
using Assets.Code.Utility;
using Assets.Code.World;
using Code.World;
using Game.Tests.Kin;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Environment
{
    /// <summary>
    /// xunit runs classes of one collection one after another, which these tests need because they
    /// all change one scene and shared statics such as Time.timeScale.
    /// </summary>
    [Collection("Player")]
    public class EnvironmentTests
    {
        [Fact]
        public void TheWeatherCommandSetsSkyAndRain()
        {
            World.Colony();
            var weather = Object.FindObjectOfType<Weather>();
            var sky = Object.FindObjectOfType<TOD_WeatherManager>();
            // Private fields are fetched by name as strings, so renaming one in Weather only fails
            // when the test runs.
            var sound = Wiring.Get<AudioSource>(weather, "rainingSound");
            // the weather's rain and its sound are the scene's rain system, sized to the world
            var rain = Wiring.Get<ParticleSystem>(weather, "rainSystem");
            // Rain particles and rain sound sit on the GameObject that GameManager holds as
            // RainSystem, while snow is a separate object.
            Assert.Same(GameManager.Instance.RainSystem, rain.gameObject);
            Assert.Same(rain.gameObject, sound.gameObject);
            Assert.Same(GameManager.Instance.SnowSystem, Wiring.Get<ParticleSystem>(weather, "snowSystem").gameObject);
            Assert.Equal(new Vector3(16, 1, 16), rain.shape.box);
            // Sent once before the /weather commands below; its reply is not checked.
            Folk.Chat("/idkfa");

            // HeavyRain sets Heavy rain and Overcast clouds on the sky manager and starts the rain
            // sound, and the chat reply names the new type.
            Folk.Chat("/weather HeavyRain");
            Assert.Equal(WeatherType.HeavyRain, weather.WeatherType);
            Assert.Equal(TOD_WeatherManager.RainType.Heavy, sky.Rain);
            Assert.Equal(TOD_WeatherManager.CloudType.Overcast, sky.Clouds);
            Assert.True(sound.isPlaying);
            Assert.True(Folk.Said("Weather changed to HeavyRain"));

            // Snowing moves the Heavy setting from Rain to Snow, sets a Storm atmosphere and stops
            // the rain sound.
            Folk.Chat("/weather Snowing");
            Assert.Equal(TOD_WeatherManager.RainType.Heavy, sky.Snow);
            Assert.Equal(TOD_WeatherManager.RainType.None, sky.Rain);
            Assert.Equal(TOD_WeatherManager.AtmosphereType.Storm, sky.Atmosphere);
            Assert.False(sound.isPlaying);

            // An unknown name leaves WeatherType at Snowing, so a bad argument never resets the
            // weather.
            Folk.Chat("/weather Hail");
            Assert.Equal(WeatherType.Snowing, weather.WeatherType);
            Assert.True(Folk.Said("Invalid weather arguments"));
        }

        [Fact]
        public void TheWeatherChangesAfterItsTimeMostlyToSun()
        {
            World.Colony();
            var weather = Object.FindObjectOfType<Weather>();
            var sky = Object.FindObjectOfType<TOD_WeatherManager>();
            weather.enabled = true; // as in a new game (the prefab editor holds the sun)
            weather.DebugSetWeather(WeatherType.Foggy);
            // One second in, the change timer is far from due and the fog holds.
            Folk.Seconds(1);
            Assert.Equal(WeatherType.Foggy, weather.WeatherType);

            // 480 s plus up to 240 s later, the weather changes with a fade.
            int sunny = 0, changes = 200;
            // Each round resets to Foggy and sets elapsed to 720, the longest wait, so the next
            // frame must change the weather whatever wait was drawn. Every result other than Sunny
            // must come with Overcast clouds.
            for (int i = 0; i < changes; i++)
            {
                weather.DebugSetWeather(WeatherType.Foggy);
                Wiring.Set(weather, "elapsed", 720f);
                UnityPlayer.Frame();
                if (weather.WeatherType == WeatherType.Sunny) sunny++;
                else Assert.Equal(TOD_WeatherManager.CloudType.Overcast, sky.Clouds);
            }
            Assert.Equal(10f, sky.FadeTime);
            // The wide range keeps random draws from failing the test.
            Assert.InRange(sunny, 120, 190); // about 158 (three in four, and one in six of the rest)
        }

        [Fact]
        public void TheWindEasesToANewSpeedAtItsTime()
        {
            World.Colony();
            var wind = Object.FindObjectOfType<Wind>();
            // Six seconds of play give the wind a current speed and direction.
            Folk.Seconds(6);
            var before = wind.WindSpeed;
            Assert.InRange(before, 0.05f, 1f);
            // Both horizontal components have magnitude 1, so the direction is one of four
            // diagonals and is not normalised.
            Assert.Equal(1f, Mathf.Abs(wind.WindDirection.x));
            Assert.Equal(1f, Mathf.Abs(wind.WindDirection.z));

            // Setting elapsed to the int secondsTillNextUpdate makes the next frame pick a new
            // target.
            Wiring.Set(wind, "elapsed", (float)Wiring.Get<int>(wind, "secondsTillNextUpdate"));
            UnityPlayer.Frame();
            var target = Wiring.Get<float>(wind, "target");
            var from = Wiring.Get<float>(wind, "last"); // the last target, which 'before' may not have reached
            Assert.InRange(target, 0.05f, 1f);
            Wiring.Set(wind, "secondsTillNextUpdate", 100); // no further change within the ease
            Folk.Seconds(2.5f);
            // Halfway through the ease, the speed lies between the previous and the new target,
            // with 0.001 allowed for float rounding.
            Assert.InRange(wind.WindSpeed, Mathf.Min(from, target) - 0.001f, Mathf.Max(from, target) + 0.001f);
            Folk.Seconds(3);
            // After 5.5 s the speed equals the target to four decimal places, so the ease finishes
            // within that time.
            Assert.Equal(target, wind.WindSpeed, 4);
        }

        [Fact]
        public void ThePrefabEditorHoldsNoonAndADayRunsItsLength()
        {
            World.Colony();
            var sky = Object.FindObjectOfType<TOD_Sky>();
            Folk.Seconds(5);
            // The clock is not progressing yet, so after five seconds it still shows hour 12.
            Assert.Equal(12, Engine.TimeOfDay.Hour);

            // An hour is a twenty-fourth of the day's length.
            Object.FindObjectOfType<TOD.TOD_Time>().ProgressTime = true;
            // The scale is put back to 1 before asserting because it is global and later tests
            // depend on it.
            Time.timeScale = 10;
            // The wait is one hour of game time plus a second. For example, a 2400 s day gives 100
            // + 1 = 101 s, which is about 1.01 hours, so noon becomes roughly 13.01.
            Folk.Seconds(Engine.LengthOfDaySeconds / 24 + 1);
            Time.timeScale = 1;
            Assert.InRange(sky.Cycle.Hour, 13f, 13.1f);
            Assert.Equal(13, Engine.TimeOfDay.Hour);
        }

        [Fact]
        public void APortalBringsKinAndItsAlertFocusesTheCamera()
        {
            World.Colony();
            var spawner = Object.FindObjectOfType<KinSpawnManager>();
            // Setting randomElapsed to targetTime fires the random portal on the next frame.
            Wiring.Set(spawner, "randomElapsed", Wiring.Get<float>(spawner, "targetTime"));
            UnityPlayer.Frame();
            Assert.Single(KinInfo.AllKin);
            Assert.Single(Object.FindObjectsOfType<Transform>(), t => t.name == "Teleporter(Clone)");

            Assert.True(World.FastUntil(() => Engine.Canvas.transform.Find("Alert(Clone)") != null, 10));
            var alert = Engine.Canvas.transform.Find("Alert(Clone)");
            Assert.StartsWith("Portal Activation!", alert.GetComponent<Text>().text);
            var portal = GameObject.Find("Teleporter(Clone)").transform.position;
            ConsoleCommands.Click("Alert(Clone)");
            var camera = Controls.Instance.CurrentCamera.GetComponent<RtsVoxelCamera>();
            // The expected point is the portal clamped to the camera's bounds, so a portal near
            // the map edge still matches.
            Assert.Equal((Vector3)Folk.Call(camera, "ClampToExtents", portal), camera.LookAt); // within the camera's bounds
        }

        [Fact]
        public void PortalsWaitWhenClosedOrFullAndOpenForSpareFood()
        {
            World.Colony();
            var spawner = Object.FindObjectOfType<KinSpawnManager>();
            // With spawning off, both timers long overdue and food in stock, no Kin arrives, so
            // AllowPortalSpawn blocks both routes.
            Engine.GameManager.AllowPortalSpawn = false;
            Wiring.Set(spawner, "randomElapsed", 1000f);
            Wiring.Set(spawner, "foodElapsed", 1000f);
            Engine.GlobalInventory.AddToInventory("ChickenPotPie", 10);
            UnityPlayer.Frame();
            Assert.Empty(KinInfo.AllKin);

            // Food for more than two more Kin (nutrition / 100): the five-minute food check brings one.
            Engine.GameManager.AllowPortalSpawn = true;
            // A random population limit of 0 shuts the random route, so the Kin that comes is from
            // the food check.
            Wiring.Set(spawner, "randomPopulationLimit", 0f);
            UnityPlayer.Frame();
            Assert.Single(KinInfo.AllKin);
            // A second frame brings no more, so the check does not fire again on the very next
            // frame.
            UnityPlayer.Frame();
            Assert.Single(KinInfo.AllKin);
        }

        [Fact]
        public void TooFewMealsCancelFieldWorkUntilFoodComes()
        {
            World.Colony();
            // Two Kin and two meals: enough, so no starvation event after the check.
            var kin = Folk.Spawn(2);
            Engine.GlobalInventory.AddToInventory("Roast Chicken", 2);
            Folk.Seconds(1.1f);
            Assert.False(EventManager.Instance.IsEventActive<StarvationImminentEvent>());

            var tree = new GameObject("Tree");
            var chop = new Command(tree.AddComponent<ChopAction>(), tree);
            kin[0].CommandQueue.AddWork(chop);
            // Chop work is queued first; taking one meal leaves one for two Kin, which starts the
            // event, and the event removes the chop.
            Engine.GlobalInventory.TakeItem("Roast Chicken", 1);
            Folk.Seconds(1.1f);
            Assert.True(EventManager.Instance.IsEventActive<StarvationImminentEvent>());
            Assert.True(Folk.Said("Food storage very low! Get some food soon!"));
            Assert.False(kin[0].CommandQueue.HasActionType(ActionType.Chop));

            // Four carrots raise the stock to the minimum and the event ends with its message.
            Engine.GlobalInventory.AddToInventory("Carrot", 4);
            Folk.Seconds(1.1f);
            Assert.False(EventManager.Instance.IsEventActive<StarvationImminentEvent>());
            Assert.True(Folk.Said("Food storage is now at minimum sustainable level"));
        }

        [Fact]
        public void DuringStarvationAnIdleKinFarFromTheCookingIsSentThere()
        {
            World.Colony();
            var kin = Folk.Spawn(1)[0];
            var pot = Object.Instantiate(Engine.ObjectManager.GetPrefabFromName("CookingPot"));
            Wiring.Set(pot.GetComponent<ObjectDetails>(), "objectType", "Cooking");
            // The pot is forced to type "Cooking" and tracked so the starvation logic can find it
            // far from the origin.
            pot.transform.position = World.Ground(16, 16).ToVector3();
            Engine.ObjectTracker.TrackObject(pot);
            // no meals: the idle Kin by the origin is sent near the congregation point (within 4 of the far cooking pot)
            Assert.True(World.FastUntil(() => (kin.WaypointManager.FinalDestination - pot.transform.position).magnitude < 12, 700));
        }

        [Fact]
        public void DuringStarvationOnlyCookingMachinesAreWorked()
        {
            World.Colony();
            var pot = new GameObject("Pot").AddComponent<ObjectDetails>();
            Wiring.Set(pot, "objectType", "Cooking");
            var bench = new GameObject("Bench").AddComponent<ObjectDetails>();
            Wiring.Set(bench, "objectType", "Workplace");

            // Operate passes only on a Cooking object, not a Workplace. Chop fails, and Sleep
            // passes whatever the object's type.
            Assert.True(StarvationImminentEvent.ValidDuringStarvation(new Command(pot.gameObject.AddComponent<OperateAction>(), pot.gameObject)));
            Assert.False(StarvationImminentEvent.ValidDuringStarvation(new Command(bench.gameObject.AddComponent<OperateAction>(), bench.gameObject)));
            Assert.False(StarvationImminentEvent.ValidDuringStarvation(new Command(bench.gameObject.AddComponent<ChopAction>(), bench.gameObject)));
            Assert.True(StarvationImminentEvent.ValidDuringStarvation(new Command(bench.gameObject.AddComponent<SleepAction>(), bench.gameObject)));
        }
    }
}
