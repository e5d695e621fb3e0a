/*
 * Tests animal behaviour by running the game through the stub player loop. Most tests build a
 * colony world, spawn animals from prefabs, and use Wiring.Set on private fields to shorten
 * timers. They then advance frames directly or through World.Until and World.FastUntil, often with
 * a raised Time.timeScale, and assert on the AnimalInfo.AllAnimals registry, context actions,
 * Burden stores and stock counts. Bounded frame counts make a missed behaviour fail the assertion
 * rather than hang the run.
 */
using System.Linq;
using Assets.Code.Animals;
using Assets.Code.Attributes;
using Assets.Code.Behaviour;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.Objects;
using Assets.Code.Utility;
using Game.Tests.Work;
using Host;
using UnityEngine;
using Xunit;

namespace Game.Tests.Animals
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time, so they never share the static UnityPlayer
    /// and game state concurrently.
    /// </summary>
    [Collection("Player")]
    public class AnimalTests
    {
        [Fact]
        public void FarmAnimalsAreRegisteredUntilTheyAreGone()
        {
            World.Colony();
            var cow = Herd.Spawn(Herd.Prefab("Cow"), World.Ground(2, 2));
            var deer = Herd.Spawn(Herd.Prefab("Deer"), World.Ground(4, 2));
            Assert.Contains(AnimalInfo.AllAnimals, a => a.Key == "Cow" && a.Value.gameObject == cow);
            // Only farm animals are registered; a wild deer spawned the same way must not appear
            // under any key.
            Assert.DoesNotContain(AnimalInfo.AllAnimals, a => a.Value.gameObject == deer);
            Assert.NotNull(cow.GetComponent<WorkPlace>());
            cow.GetComponent<AnimalInfo>().AssignZone("Paddock");
            Assert.Equal("Paddock", cow.GetComponent<AnimalInfo>().AssignedZone);

            // Destroy only queues the cow, so the registry is checked after a frame has run the
            // queued destroy and its OnDisable/OnDestroy.
            Object.Destroy(cow);
            UnityPlayer.Frame();
            Assert.DoesNotContain(AnimalInfo.AllAnimals, a => a.Key == "Cow");
        }

        [Fact]
        public void YoungAnimalGrowsIntoTheAdultOfItsGender()
        {
            World.Colony();
            var adult = Herd.Prefab("Sheep", true, Gender.Male);
            var lambPrefab = Herd.Prefab("Lamb", false, Gender.None);
            var lambInfo = lambPrefab.GetComponent<AnimalInfo>();
            // The lamb prefab is rewired so that both genders grow into the same sheep prefab
            // after 10 s, which lets the test find the adult under the key Sheep whatever gender
            // was rolled.
            Host.Wiring.Set(lambInfo, "animalType", "Sheep");
            Host.Wiring.Set(lambInfo, "maleAdultPrefab", adult);
            Host.Wiring.Set(lambInfo, "femaleAdultPrefab", adult);
            Host.Wiring.Set(lambInfo, "animalMaturityTime", 10f);
            var lamb = Herd.Spawn(lambPrefab, World.Ground(2, 2));
            // The prefab was made with Gender.None, so the spawned lamb must have been given a
            // gender at spawn.
            Assert.NotEqual(Gender.None, lamb.GetComponent<AnimalInfo>().Gender);
            Assert.False(lamb.GetComponent<AnimalInfo>().Adult);
            // Movement is turned off so the lamb stays put and the adult's position can be
            // compared with where the lamb stood.
            lamb.GetComponent<RandomMovement>().enabled = false;
            var at = lamb.transform.position;

            // 510 frames must carry game time past the maturity time of 10 set above.
            UnityPlayer.Frames(510);
            // Compared with == null: the lamb object is replaced, and the test relies on a
            // destroyed object comparing equal to null.
            Assert.True(lamb == null);
            var grown = AnimalInfo.AllAnimals.Single(a => a.Key == "Sheep").Value;
            Assert.True(grown.Adult);
            // The adult must appear within 1 unit of the lamb's last position, not at the prefab's
            // or the world's origin.
            Assert.True((grown.transform.position - at).magnitude < 1f);
        }

        [Fact]
        public void IdleAnimalWandersAndGrazesTheGrass()
        {
            World.Colony();
            var start = World.Ground(-10, 0);
            var sheep = Herd.Spawn("Sheep", start);
            // At four times speed the wander and graze timers run out in fewer frames.
            Time.timeScale = 4f;
            // sqrMagnitude > 1 is the same test as moving farther than 1 unit, without the square
            // root; the loop gives up after 1000 frames.
            var moved = World.Until(() => (sheep.transform.position - start.ToVector3()).sqrMagnitude > 1f, 1000);
            Assert.True(moved);
            var grazed = false;
            for (int i = 0; i < 6000 && !grazed; i++) // a try every 6 to 18 s of game time, one in two eats
            {
                UnityPlayer.Frame();
                grazed = sheep.GetComponentInChildren<AnimalEatAction>() != null;
            }
            Assert.True(grazed);
            // one eat in ten leaves dirt where the grass was
            var eat = sheep.GetComponentInChildren<AnimalEatAction>();
            Assert.Equal("Grass", Engine.TerrainEntity[eat.GrassBlockCoordinate].GetDefinition().Category);
            // With one eat in ten turning the block to dirt, 200 tries all leaving grass has a
            // chance of 0.9^200, about 7 in 10^10, so the assertion is practically certain. The
            // null argument is passed as it stands.
            for (int i = 0; i < 200; i++) eat.Perform(null);
            Assert.Equal("Dirt", Engine.TerrainEntity[eat.GrassBlockCoordinate].GetDefinition().Category);
        }
    
        [Fact]
        public void CowFillsWithMilkOffersMilkingAndStartsAgainWhenMilked()
        {
            World.Colony();
            var cow = Herd.Spawn("Cow", World.Ground(2, 2));
            var milk = Make.Get(cow, "Milk");
            Assert.True(Colony.Prop<bool>(milk, "HasMilk"));
            Assert.Single(cow.GetComponent<ContextActions>().Actions, a => a.ActionType == ActionType.Milk);

            // Milking empties the cow first; the fill rate is raised only afterwards, so the
            // HasMilk check below still sees the empty state.
            Make.Call(milk, "HarvestMilk");
            Wiring.Set(milk, "milkGenerateRate", 50f);
            Assert.False(Colony.Prop<bool>(milk, "HasMilk"));
            UnityPlayer.Frames(10);
            // After 10 frames the milk must be partly refilled, between 1% and 99%, which shows it
            // fills gradually rather than at once or not at all.
            Assert.InRange(Colony.Prop<float>(milk, "MilkPct"), 0.01f, 0.99f);
            UnityPlayer.Frames(100);
            Assert.True(Colony.Prop<bool>(milk, "HasMilk"));
        }

        [Fact]
        public void ShornSheepRegrowsItsWool()
        {
            World.Colony();
            var sheep = Make.Get(Herd.Spawn("Sheep", World.Ground(2, 2)), "Wool");
            // A 2 s regrowth time lets the 110 frames below cover it.
            Wiring.Set(sheep, "timeToGrowWool", 2f);
            var meshes = sheep.transform.Find("Sheep Torso").Find("Meshes");
            Assert.Single(sheep.GetComponent<ContextActions>().Actions, a => a.ActionType == ActionType.Shear);

            Make.Call(sheep, "HarvestWool");
            // One frame lets the shearing swap the torso meshes before they are checked.
            UnityPlayer.Frame();
            Assert.False(Colony.Prop<bool>(sheep, "HasWool"));
            // Instantiated copies carry the prefab's name plus "(Clone)", which is how the shaved
            // torso is recognised as the first child of Meshes.
            Assert.Equal(Wiring.Get<GameObject>(sheep, "shavedTorsoPrefab").name + "(Clone)", meshes.GetChild(0).name);
            UnityPlayer.Frames(110);
            Assert.True(Colony.Prop<bool>(sheep, "HasWool"));
            // The regrown wool torso is looked for at the last child, since it is added after the
            // shaved torso.
            Assert.Equal(Wiring.Get<GameObject>(sheep, "woolTorsoPrefab").name + "(Clone)", meshes.GetChild(meshes.childCount - 1).name);
        }
    
        [Fact]
        public void ACowAndASheepListMilkingAndShearingOnceAndAlive()
        {
            World.Colony();
            foreach (var (type, action) in new[] { ("Cow", ActionType.Milk), ("Sheep", ActionType.Shear) })
            {
                // Both animals are spawned on the same block in turn; five frames let their
                // components settle before the action list is read.
                var actions = Herd.Spawn(type, World.Ground(2, 2)).GetComponent<ContextActions>();
                UnityPlayer.Frames(5);
                Assert.All(actions.Actions, a => Assert.True(a != null));
                // Exactly one milking or shearing entry is allowed, so an action registered twice,
                // or a destroyed one still listed, fails here.
                Assert.Single(actions.Actions, a => a.ActionType == action);
            }
        }

        [Fact]
        public void ChickensLayInTheCoopAndTheZonesKinCollectsTheEggs()
        {
            World.Colony();
            var kin = Colony.Settle(1)[0];
            kin.SetWorkable(KinInfo.WorkType.FarmingCollecting, true);
            var home = kin.transform.position.ToCoordinate();
            var at = World.Ground(home.X + 3, home.Z);
            GameManager.GameMode = GameMode.New; // placed as in a played game (the prefab editor places bare models)
            // The coop is requested three blocks east of the kin's home, and one frame lets the
            // request create the object.
            Assets.Code.Forge.NetworkedInstanceHelper.Instance.RequestCreateObject(Engine.BlockManager.GetDefinition("PoultryCoop2").BlockID, at, 0);
            UnityPlayer.Frame();
            // The newest tracked object whose name starts with PoultryCoop2 is taken as the coop
            // just placed.
            var coop = Engine.ObjectTracker.TrackedObjects.Last(g => g != null && g.name.StartsWith("PoultryCoop2"));
            var chicken = Herd.Spawn("Chicken", World.Ground(home.X + 5, home.Z + 1));
            // Laying every 2 s with no delay fills the coop within the 300-frame limit.
            Wiring.Set(Make.Get(chicken, "EggLayer"), "LayEggsSeconds", 2f);
            Wiring.Set(Make.Get(chicken, "EggLayer"), "timeDelay", 0f);
            Assert.True(World.FastUntil(() => coop.GetComponent<Burden>().Items > 0, 300));

            var zone = Object.Instantiate(Resources.Load<GameObject>("AnimalZone")).GetComponent<Assets.Code.Zones.AnimalZoneManager>();
            // The zone covers the 3 by 3 blocks one below the coop's coordinate, from at minus
            // (1,0,1) to at plus (1,0,1), both shifted down.
            zone.SetZoneRange(new CoordinateRange(at + Coordinate.Down - new Coordinate(1, 0, 1), at + Coordinate.Down + new Coordinate(1, 0, 1)));
            zone.AssignKin(kin.gameObject);
            zone.ToggleCollecting(true);
            // Laying is pushed out to 3000 s so that no new egg refills the coop, otherwise the
            // empty-coop check below could never pass.
            Wiring.Set(Make.Get(chicken, "EggLayer"), "LayEggsSeconds", 3000f);
            // Stock is read as a baseline so that only eggs collected from now on count.
            var eggs = World.Stock("Chicken Egg");
            Time.timeScale = 5f;
            Assert.True(World.Until(() => World.Stock("Chicken Egg") > eggs, 1500));
            // The coop must also end up empty, which shows the kin took the eggs from it rather
            // than stock rising some other way.
            Assert.True(World.Until(() => coop.GetComponent<Burden>().Items == 0, 100));
        }

        [Fact]
        public void PredatorFromTheMapEdgeHuntsNearbyPrey()
        {
            World.Colony();
            var spawner = Object.FindObjectOfType<PredatorSpawner>();
            // The wolf spawned here is the only child of the object tracker whose name starts with
            // Wolf, and it must stand away from the origin.
            spawner.DebugSpawn();
            var wolf = Engine.ObjectTracker.transform.Cast<Transform>().Single(t => t.name.StartsWith("Wolf")).gameObject;
            Assert.NotEqual(Vector3.zero, wolf.transform.position);

            // The chicken is placed three blocks east of the wolf and held still, so the hunt does
            // not depend on the chicken's wandering.
            var chicken = Herd.Spawn("Chicken", wolf.transform.position.ToCoordinate() + new Coordinate(3, 0, 0));
            chicken.GetComponent<RandomMovement>().enabled = false;
            Time.timeScale = 5f;
            Assert.True(World.Until(() => chicken == null, 3000));
            // The eaten chicken must also leave the farm-animal registry.
            Assert.DoesNotContain(AnimalInfo.AllAnimals, a => a.Key == "Chicken");
        }

        [Fact]
        public void TheWolfOfSpawnpredatorShowsItsProfileCardWhenClicked()
        {
            Building.Tool.Editor();
            GameManager.GameMode = GameMode.New; // the editor's world, played: a click opens profiles
            Kin.Folk.Chat("/idkfa");
            Kin.Folk.Chat("/spawnpredator");
            Kin.Folk.Chat("/freezeanimals");
            var wolf = Engine.ObjectTracker.transform.Cast<Transform>().Single(t => t.name.StartsWith("Wolf"));
            // The wolf is moved to block (4,4), offset by half a block on X and Z to stand at the
            // block's centre.
            wolf.position = World.Ground(4, 4).ToVector3() + new Vector3(0.5f, 0, 0.5f);
            // One frame applies the move before the mouse is aimed at the collider's centre.
            UnityPlayer.Frame();
            Building.Tool.Aim(wolf.GetComponent<Collider>().bounds.center);
            // The button is held for three frames, then released for three frames, so the click is
            // both a press and a release before the card is checked.
            UnityPlayer.HoldKey(KeyCode.Mouse0, true);
            UnityPlayer.Frames(3);
            UnityPlayer.HoldKey(KeyCode.Mouse0, false);
            UnityPlayer.Frames(3);
            // The profile card is expected as a child of the canvas whose name starts with
            // InfoCard.
            Assert.Contains(GameObject.Find("Canvas").transform.Cast<Transform>(), t => t.name.StartsWith("InfoCard"));
        }

        [Fact]
        public void WispsAndOwlsComeOutAtNightAndGoAtDawn()
        {
            World.Colony();
            var sky = Object.FindObjectOfType<TOD_Sky>();
            // 22:00 at twenty times speed gives 320 frames of night for the night animals to
            // spawn.
            sky.Cycle.Hour = 22f;
            Time.timeScale = 20f;
            UnityPlayer.Frames(320);
            var wisps = Object.FindObjectsOfType<WispSteering>().Length;
            var owls = Object.FindObjectsOfType(Make.T("OwlSteering")).Length;
            // Both kinds must appear, at least 1 and at most 10 each.
            Assert.InRange(wisps, 1, 10);
            Assert.InRange(owls, 1, 10);
            // out in the air over the ground
            Assert.All(Object.FindObjectsOfType<WispSteering>(), w => Assert.True(w.transform.position.y > World.Ground((int)w.transform.position.x, (int)w.transform.position.z).Y));

            sky.Cycle.Hour = 6f;
            // Two frames after the hour is set to 06:00, every wisp and owl must be gone.
            UnityPlayer.Frames(2);
            Assert.Empty(Object.FindObjectsOfType<WispSteering>());
            Assert.Empty(Object.FindObjectsOfType(Make.T("OwlSteering")));
        }

        [Fact]
        public void BeesLeaveTheApiarysHiveByDayAndItsStoreFillsWithHoney()
        {
            World.Colony();
            GameManager.GameMode = GameMode.New; // placed as in a played game (the prefab editor places bare models)
            var sky = Object.FindObjectOfType<TOD_Sky>();
            // 10:00 is daytime, when the bees must leave the hive.
            sky.Cycle.Hour = 10f;
            Assets.Code.Forge.NetworkedInstanceHelper.Instance.RequestCreateObject(Engine.BlockManager.GetDefinition("Apiary").BlockID, World.Ground(3, 3), 0);
            UnityPlayer.Frame();
            var apiary = Engine.ObjectTracker.TrackedObjects.Last(g => g != null && g.name.StartsWith("Apiary"));
            Time.timeScale = 20f;
            Assert.True(World.FastUntil(() => Object.FindObjectsOfType(Make.T("BeeSteering")).Length > 0, 400));
            Assert.True(World.FastUntil(() => apiary.GetComponent<Burden>().Items > 0, 600));
            Assert.Contains(apiary.GetComponent<Burden>().Inventory, i => i.Key.GetDefinition().Name == "Honey");

            // At 20:00 the bees must be gone within two frames.
            sky.Cycle.Hour = 20f;
            UnityPlayer.Frames(2);
            Assert.Empty(Object.FindObjectsOfType(Make.T("BeeSteering")));
        }

        [Fact]
        public void AnimalCapGrowsWithTheWorldAndStopsBreeding()
        {
            World.Colony();
            // Each world size is set in turn and the cap read back; ToArray runs the lambda in
            // array order, so WorldSize is left at Huge afterwards.
            var caps = new[] { WorldSize.Small, WorldSize.Medium, WorldSize.Large, WorldSize.ExtraLarge, WorldSize.Huge }.Select(w =>
            {
                GameManager.WorldSize = w;
                return Engine.GameManager.GetAnimalCap();
            }).ToArray();
            // The cap doubles with each size step, from 64 for Small to 1024 for Huge.
            Assert.Equal(new[] { 64, 128, 256, 512, 1024 }, caps);

            // WorldSize is set back to Small, where the cap of 64 is reached with the fewest
            // animals.
            GameManager.WorldSize = WorldSize.Small;
            // the wild animals AnimalManager brings are males and females
            var wild = Object.FindObjectOfType<Assets.Code.World.AnimalManager>();
            // Spawning every 0.1 s brings wild animals quickly; the manager is then turned off so
            // the count stops changing.
            wild.SpawnIntervalSeconds = 0.1f;
            Assert.True(World.FastUntil(() => AnimalInfo.AllAnimals.Count > 0, 100));
            wild.enabled = false;
            Assert.All(AnimalInfo.AllAnimals, a => Assert.NotEqual(Gender.None, a.Value.Gender));
            // a cow and a bull of the same zone: a calf of the zone, of a gender, is born
            var bull = Herd.Spawn("Cow Male", World.Ground(3, 2));
            var cow = Herd.Spawn("Cow", World.Ground(2, 2));
            foreach (var animal in new[] { bull, cow }) animal.GetComponent<AnimalInfo>().AssignZone("Paddock");
            // Breeding after 20 s at five times speed fits inside the 400-frame limit.
            Wiring.Set(cow.GetComponent<AnimalBreedingController>(), "breedingSeconds", 20f);
            Time.timeScale = 5f;
            // A calf is recognised as the only cow in the registry that is not adult.
            Assert.True(World.FastUntil(() => AnimalInfo.AllAnimals.Any(a => a.Key == "Cow" && !a.Value.Adult), 400));
            var calf = AnimalInfo.AllAnimals.Single(a => a.Key == "Cow" && !a.Value.Adult).Value;
            Assert.Equal("Paddock", calf.AssignedZone);
            Assert.NotEqual(Gender.None, calf.Gender);
            Assert.Equal("Recently gave birth", cow.GetComponent<AnimalBreedingController>().Status);

            // The room left is filled with chickens, for example 59 when the cap is 64 and 5
            // animals exist.
            var room = Engine.GameManager.GetAnimalCap() - AnimalInfo.AllAnimals.Count;
            var chicken = Herd.Prefab("Chicken");
            // Chickens are laid out in rows of 8: i = 9 gives x = 9 % 8 = 1 and z = -9 / 8 = -1,
            // since C# integer division truncates toward zero.
            for (int i = 0; i < room; i++) Object.Instantiate(chicken).transform.position = World.Ground(i % 8, -i / 8).ToVector3();
            UnityPlayer.Frame();
            // The second cow is added after the world is full, so its own count is also over the
            // cap.
            var second = Herd.Spawn("Cow", World.Ground(4, 2));
            second.GetComponent<AnimalInfo>().AssignZone("Paddock");
            var full = AnimalInfo.AllAnimals.Count;
            UnityPlayer.Frames(400);
            Assert.Equal("Too many animals in the world", second.GetComponent<AnimalBreedingController>().Status);
            // Over 400 frames no birth may happen, and the count must stay where it was once the
            // world was full.
            Assert.Equal(full, AnimalInfo.AllAnimals.Count);
        }
    
        [Fact]
        public void HuntedAnimalDiesAndLeavesItsMeat()
        {
            World.Colony();
            var kin = Colony.Settle(1)[0];
            Colony.Allocate(kin, KinInfo.WorkType.FarmingHunting, "Axe");
            var chicken = Herd.Spawn("Chicken", kin.transform.position.ToCoordinate() + new Coordinate(3, 0, 0));
            var actions = chicken.GetComponent<ContextActions>();
            var meat = World.Stock("Chicken Meat");

            // Asking twice for the same kill must still give a single work command for the
            // chicken.
            actions.AddWork(ActionType.KillAnimal);
            actions.AddWork(ActionType.KillAnimal);
            UnityPlayer.Frame(); // the requests reach the server through its RPC
            Assert.Single(Engine.WorkAllocator.Commands, c => c.TargetObject == chicken);
            Time.timeScale = 5f;
            Assert.True(World.Until(() => chicken == null, 1500));
            // The single kill must add exactly two Chicken Meat to stock.
            Assert.Equal(meat + 2, World.Stock("Chicken Meat"));
        }

        [Fact]
        public void ShepherdBringsTheZonesAnimalsHome()
        {
            World.Colony();
            var kin = Colony.Settle(1)[0];
            kin.SetWorkable(KinInfo.WorkType.FarmingShepherding, true);
            var home = kin.transform.position.ToCoordinate();
            // The zone's corner is the top terrain block one step diagonal from the kin's home,
            // and the range spans 3 by 3 blocks from it.
            HelperMethods.FindTopTerrainBlock(home.X + 1, home.Z + 1, out Coordinate corner);
            var range = new CoordinateRange(corner, corner + new Coordinate(2, 0, 2));
            var zone = Object.Instantiate(Resources.Load<GameObject>("AnimalZone")).GetComponent<Assets.Code.Zones.AnimalZoneManager>();
            zone.ZoneName = "Paddock";
            zone.SetZoneRange(range);
            zone.AssignKin(kin.gameObject);
            zone.ToggleShepherding(true);
            // The cow starts six blocks west and four south of home, outside the zone, so the
            // shepherd has to bring it in.
            var cow = Herd.Spawn("Cow", World.Ground(home.X - 6, home.Z - 4));
            cow.GetComponent<AnimalInfo>().AssignZone("Paddock");
            Time.timeScale = 5f;

            // The range is shifted up one block, since a standing animal's coordinate lies one
            // above the top terrain block.
            Assert.True(World.Until(() => Coordinate.Within(range.Start + Coordinate.Up, range.End + Coordinate.Up, cow.transform.position.ToCoordinate()), 3000));
        }
    }
}
