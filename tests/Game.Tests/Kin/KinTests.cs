using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Attributes.Kin;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Objects;
using Assets.Code.UI.Speech;
using Assets.Code.Utility;
using Assets.Code.UI;
using Assets.Code.UI.Crafting;
using Assets.Code.Disease;
using Assets.Code.Library;
using Code.Attributes.Kin;
using Code.Relationships;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Kin
{
    [Collection("Player")]
    public class KinTests
    {
        static BodyPartDefinition[] Parts(KinInfo kin)
        {
            return kin.GetComponentsInChildren<BodyPartDefinition>();
        }

        [Fact]
        public void SpawnedKinAreBuiltFromBodyPartsOfTheirAgeAndGender()
        {
            World.Colony();
            var kin = Folk.Spawn(3);

            Assert.Equal(3, kin.Length);
            Assert.Equal(2, kin.Count(k => k.Age >= 2 && k.Age < 18));
            foreach (var k in kin)
            {
                var parts = Parts(k);
                Assert.Equal(6, parts.Length);
                Assert.All(parts, p => Assert.Equal(k.Gender, p.Gender));
                Assert.All(parts, p => Assert.Equal(k.Age < 18 ? AgeID.Child : k.Age < 60 ? AgeID.Adult : AgeID.Elderly, p.AgeID));
                Assert.NotNull(k.transform.FindChildRecursive("Head", true));
                Assert.NotNull(k.transform.FindChildRecursive("RightLeg", true));
            }
            Assert.NotNull(GameObject.Find("Teleporter(Clone)"));

            // A child that turns 18 grows up into its adult body when Grow runs (after a sleep), keeping its model set.
            var child = kin.First(k => k.Age < 18);
            var set = Parts(child)[0].ModelSetName;
            child.Grow();
            Assert.All(Parts(child), p => Assert.Equal(AgeID.Child, p.AgeID));
            child.SetAge(17.999f);
            Folk.Seconds(2);
            child.Grow();
            UnityPlayer.Frame();
            Assert.Equal(6, Parts(child).Length);
            Assert.All(Parts(child), p => Assert.Equal(AgeID.Adult, p.AgeID));
            Assert.All(Parts(child), p => Assert.Equal(set, p.ModelSetName));
        }

        [Fact]
        public void KinAreNamedAgeAndThinkWhatTheyLack()
        {
            World.Colony();
            var kin = Folk.Spawn(1)[0];
            var males = Resources.Load<TextAsset>("names_male").text.Split('\n');
            var females = Resources.Load<TextAsset>("names_female").text.Split('\n');

            Assert.Equal("Kin_[" + kin.FullName + "]", kin.name);
            Assert.Contains(kin.FirstName, kin.Gender == Gender.Male ? males : females);
            Assert.False(string.IsNullOrEmpty(kin.LastName));

            var age = kin.Age;
            Folk.Seconds(11);
            Assert.Contains("I need a bed", kin.Thoughts);
            Assert.InRange(kin.Age - age, 10f * 90 / 115200, 12f * 90 / 115200);

            kin.SetName("Ada Lovelace Byron");
            Assert.Equal("Ada", kin.FirstName);
            Assert.Equal("Lovelace Byron", kin.LastName);
            Assert.Equal("Kin_[Ada Lovelace Byron]", kin.name);
        }

        [Fact]
        public void KinDieOfOldAgeAfterTurning89()
        {
            World.Colony();
            var kin = Folk.Spawn(1)[0];
            kin.SetAge(88.995f);
            Time.timeScale = 10;
            Assert.True(World.FastUntil(() => kin.Health.Status == HealthState.Dead, 400));
            Time.timeScale = 1;

            Assert.Equal("Peacefully died of old age", kin.Health.ReasonForDeath);
            Assert.DoesNotContain(kin.gameObject, KinInfo.AllKin);
            Assert.Contains(kin.gameObject, KinInfo.DeadKin);
            Assert.NotNull(kin.transform.Find("Tombstone"));
            Assert.True(Folk.Said(kin.FullName + " has died!"));
        }

        [Fact]
        public void TiredKinSleepOnTheGroundAndWakeHalfRested()
        {
            World.Colony();
            var kin = Folk.Spawn(1)[0];
            kin.Health.Fatigue = 0;
            Assert.True(World.Until(() => kin.Health.Sleeping, 600));
            Assert.NotNull(kin.transform.Find("GroundBed"));

            Time.timeScale = 10;
            Assert.True(World.FastUntil(() => !kin.Health.Sleeping, 400));
            Time.timeScale = 1;
            Assert.InRange(kin.Health.Fatigue, 0.59f, 0.6f);
            Assert.True(Folk.Said(kin.FullName + " does not have a bed"));
            UnityPlayer.Frame();
            Assert.Null(kin.transform.Find("GroundBed"));
        }

        [Fact]
        public void HungryKinEatTheBestFoodThenStarveAndDie()
        {
            World.Colony();
            var kin = Folk.Spawn(1)[0];
            var store = Engine.GlobalInventory;
            store.AddToInventory("Carrot", 1);
            store.AddToInventory("Roast Chicken", 1);

            // A day without food makes a Kin hungry; 20 s later it eats the best meal on the ground.
            Wiring.Set(kin.Health, "_timeSinceEaten", 86400f);
            Folk.Seconds(21);
            Assert.Equal(0, store.ItemCount("Roast Chicken"));
            Assert.Equal(1, store.ItemCount("Carrot"));
            Assert.Equal(0.3f, kin.Health.Hunger, 3);
            Assert.Equal(HungerState.Normal, kin.Health.HungerState);

            // With nothing left it starves, and five days without food kill it.
            store.TakeItem("Carrot", 1);
            Wiring.Set(kin.Health, "_timeSinceEaten", 86400f);
            Folk.Seconds(21);
            Assert.Equal(HungerState.Starving, kin.Health.HungerState);
            Assert.True(Folk.Said(kin.FullName + " is Starving!"));
            Assert.Equal("Starving", kin.Health.GetOverallStatus());
            Wiring.Set(kin.Health, "_timeSinceEaten", 5 * 86400f);
            Time.timeScale = 10;
            Assert.True(World.FastUntil(() => kin.Health.Status == HealthState.Dead, 400));
            Time.timeScale = 1;
            Assert.Equal("Starvation", kin.Health.ReasonForDeath);
        }

        static GameObject Bed(Coordinate at)
        {
            var bed = Object.Instantiate(Engine.ObjectManager.GetPrefabFromName("Bed"));
            bed.transform.position = at.ToVector3();
            Engine.ObjectTracker.TrackObject(bed);
            return bed;
        }

        [Fact]
        public void AssigningABedMovesItToTheNewOwner()
        {
            World.Colony();
            var kin = Folk.Spawn(2);
            var bed = Bed(World.Ground(2, 2));
            Folk.Seconds(1.1f);

            // Allocated to one Kin then another, as the context menu does: the finished action goes, the bed makes a new one.
            foreach (var owner in kin)
            {
                var action = bed.GetComponent<AssignBedAction>();
                action.ActionFinishedEvent += a => Object.Destroy(a);
                owner.CommandQueue.AddWork(new Command(action, bed));
                Assert.True(World.FastUntil(() => bed.GetComponent<Bed>().Owner == owner.gameObject, 200));
                Assert.Same(bed, owner.OwnedBed);
                Folk.Seconds(1.1f);
                Assert.NotNull(bed.GetComponent<AssignBedAction>());
            }
            Assert.Null(kin[0].OwnedBed);
        }

        [Fact]
        public void TiredKinTakeAFreeBedAndWakeRested()
        {
            World.Colony();
            var kin = Folk.Spawn(2);
            Folk.Seconds(3);
            var flat = Folk.Flat();
            kin[0].transform.position = flat.ToVector3();
            var taken = Bed(World.Ground(flat.X, flat.Z + 5));
            kin[1].SetBed(taken);
            var free = Bed(flat + new Coordinate(2, 0, 0));
            Engine.PathFloodFillManager.ForceProcessAll();
            kin[0].Health.Fatigue = 0;
            Assert.True(World.Until(() => kin[0].Health.Sleeping, 600));
            Assert.Same(free, kin[0].OwnedBed);
            Time.timeScale = 10;
            Assert.True(World.FastUntil(() => !kin[0].Health.Sleeping, 400));
            Time.timeScale = 1;
            Assert.InRange(kin[0].Health.Fatigue, 0.99f, 1f);
        }

        static KinInfo[] Adults(int count)
        {
            var kin = Folk.Spawn(count);
            for (int i = 0; i < kin.Length; i++)
            {
                kin[i].SetAge(30 + i);
                kin[i].Gender = i % 2 == 0 ? Gender.Male : Gender.Female;
            }
            return kin;
        }

        [Fact]
        public void TwoAdultsOfAnAgeFallInLove()
        {
            World.Colony();
            var kin = Adults(2);
            // Settled after their arrival (SignalMove), on flat ground a few steps apart.
            Folk.Seconds(3);
            var flat = Folk.Flat();
            kin[0].transform.position = flat.ToVector3();
            kin[1].transform.position = (flat + new Coordinate(3, 0, 0)).ToVector3();
            Engine.PathFloodFillManager.ForceProcessAll();
            Folk.Chat("/idkfa");
            Folk.Chat("/forcerelations");

            Assert.Same(kin[1].gameObject, kin[0].Partner);
            Assert.Same(kin[0].gameObject, kin[1].Partner);
            Assert.True(World.Until(() => Folk.Said(kin[0].FullName + " is now in a relationship with " + kin[1].FullName), 3000));
            Assert.NotNull(GameObject.Find("HeartParticles(Clone)"));
        }

        [Fact]
        public void NoPartnerForChildrenFarApartAgesOrSiblings()
        {
            World.Colony();
            var kin = Adults(2);
            kin[1].SetAge(17);
            kin[0].DebugFindPartner();
            Assert.Null(kin[0].Partner);

            kin[1].SetAge(40);
            kin[0].DebugFindPartner();
            Assert.Null(kin[0].Partner);

            // Brother and sister, with parents too old to be partners: no one to pair with.
            kin[1].SetAge(31);
            var parents = Folk.Spawn(2).Except(kin).ToArray();
            foreach (var p in parents) p.SetAge(70);
            kin[0].SetParents(parents[0].gameObject, parents[1].gameObject);
            kin[1].SetParents(parents[0].gameObject, parents[1].gameObject);
            kin[0].UpdateSiblings();
            Assert.Contains(kin[0].gameObject, kin[1].Siblings);
            for (int i = 0; i < 20; i++) kin[0].DebugFindPartner();
            Assert.Null(kin[0].Partner);
        }

        static CotController Cot(Coordinate at)
        {
            var cot = Object.Instantiate(Engine.ObjectManager.GetPrefabFromName("Cot"));
            cot.transform.position = at.ToVector3();
            Engine.ObjectTracker.TrackObject(cot);
            return cot.GetComponent<CotController>();
        }

        [Fact]
        public void TheStorkBringsACoupleABabyThatGrowsIntoAChild()
        {
            World.Colony();
            var kin = Adults(2);
            kin[0].AssignPartner(kin[1].gameObject);
            var cot = Cot(World.Ground(3, 3));
            Folk.Chat("/idkfa");
            Folk.Chat("/dostork");

            Assert.True(cot.HasBabby);
            Assert.Equal(1, cot.transform.Find("BabbyHolder").childCount);
            Assert.Contains(cot.BabbyName.Split(' ')[1], new[] { kin[0].LastName, kin[1].LastName });
            Assert.DoesNotContain(cot.GetComponent<RemoveObjectAction>(), cot.GetComponent<ContextActions>().Actions);
            Assert.True(Folk.Said("The stork has brought a baby to "));

            // Eight game days (3840 s) later the baby leaves the cot as a child Kin of the couple.
            Wiring.Set(cot, "elapsed", 3839.9f);
            Folk.Seconds(0.1f);
            Assert.False(cot.HasBabby);
            var child = KinInfo.AllKinInfo.Except(kin).Single();
            Assert.Equal(cot.BabbyName, child.FullName);
            Assert.InRange(child.Age, 2, 18);
            Assert.Same(kin[0].gameObject, child.Parent1);
            Assert.Contains(child.gameObject, kin[1].Children);
            Assert.Contains(cot.GetComponent<RemoveObjectAction>(), cot.GetComponent<ContextActions>().Actions);
            Assert.True(Folk.Said(child.FullName + " is now old enough to enter the work force!"));
        }

        [Fact]
        public void TheStorkNeedsACoupleAndAFreeCot()
        {
            World.Colony();
            var kin = Adults(2);
            Folk.Chat("/idkfa");
            Folk.Chat("/dostork");
            Assert.True(Folk.Said("The stork found no couple without a baby"));

            kin[0].AssignPartner(kin[1].gameObject);
            Folk.Chat("/dostork");
            Assert.True(Folk.Said("The stork found no free cot"));

            var cot = Cot(World.Ground(3, 3));
            Folk.Chat("/dostork");
            Assert.True(cot.HasBabby);
            var second = Cot(World.Ground(-3, -3));
            Folk.Chat("/dostork");
            Assert.False(second.HasBabby);
        }

        [Fact]
        public void ACommonColdMakesAKinSickThenPasses()
        {
            World.Colony();
            var kin = Folk.Spawn(1)[0];
            Folk.Chat("/idkfa");
            Folk.Chat("/inflict");
            var disease = kin.Disease;

            Assert.True(disease.IsSick);
            Assert.Equal("Sick", kin.Health.GetOverallStatus());
            Assert.Equal(1.5f, disease.ComputeFatigueModifier(), 3);
            Assert.Equal(0.25f, disease.ComputeHungerModifier(), 3);
            Folk.Seconds(10.1f);
            var icon = Engine.Canvas.transform.Find("NotifyImage(Clone)");
            Assert.True(icon.gameObject.activeSelf);
            Assert.Equal("Sick", icon.GetComponent<TooltipTrigger>().ToolTipText);

            Time.timeScale = 20;
            Folk.Seconds(640);
            Time.timeScale = 1;
            Assert.False(disease.IsSick);
            Assert.Equal(1f, disease.ComputeFatigueModifier());
            Assert.Equal(HealthState.Good, kin.Health.Status);
            Folk.Seconds(1); // the sickness icon stays hidden once well
            Assert.False(icon.gameObject.activeSelf);
        }

        [Fact]
        public void DiseasesAreCaughtOnceAndDeadlyOnesKill()
        {
            World.Colony();
            var kin = Folk.Spawn(1)[0];
            kin.Disease.InflictDisease("Plague");
            Assert.False(kin.Disease.IsSick);

            kin.Disease.InflictDisease("CommonCold");
            kin.Disease.InflictDisease("CommonCold");
            Assert.Equal(1.5f, kin.Disease.ComputeFatigueModifier(), 3);

            // Radiation sickness kills when it has run its course uncured.
            kin.Disease.InflictDisease("Radiation");
            Time.timeScale = 20;
            var died = World.FastUntil(() => kin.Health.Status == HealthState.Dead, 1000);
            Time.timeScale = 1;
            Assert.True(died);
            Assert.Equal("Died from Radiation Sickness", kin.Health.ReasonForDeath);
        }

        static LookAtController Bubble(KinInfo kin)
        {
            var bubble = kin.transform.Find("SpeechBubble(Clone)");
            return bubble == null ? null : bubble.GetComponentInChildren<LookAtController>();
        }

        [Fact]
        public void ASpokenLineShowsInABubbleForFiveSeconds()
        {
            World.Colony();
            var kin = Folk.Spawn(1)[0];
            var speech = kin.GetComponent<SpeechManager>();
            speech.Say("VeryOld");
            Folk.Seconds(2.1f);
            var bubble = Bubble(kin);
            Assert.NotNull(bubble);
            Assert.Contains(bubble.GetComponentInChildren<Text>().text, Wiring.Get<System.Collections.Generic.Dictionary<string, string[]>>(Engine.SpeechDatabase, "speechData")["VeryOld"]);
            Assert.Same(Controls.Instance.CurrentCamera.gameObject, bubble.target);

            Folk.Seconds(5.1f);
            Assert.Null(Bubble(kin));
            Assert.False(speech.enabled);
        }

        [Fact]
        public void TaggedLinesNeedTheirTagAndTheDeadSayNothing()
        {
            World.Colony();
            var kin = Folk.Spawn(1)[0];
            var speech = kin.GetComponent<SpeechManager>();
            var bank = Wiring.Get<System.Collections.Generic.Dictionary<string, string[]>>(Engine.SpeechDatabase, "speechData");
            bank["Harvesting"] = new[] { "Picking <crop>" };
            Assert.Throws<System.InvalidOperationException>(() => speech.Say("Harvesting"));
            speech.Say("Harvesting", new SpeechTag("crop", "carrots"));
            Folk.Seconds(2.1f);
            Assert.Equal("Picking carrots", Bubble(kin).GetComponentInChildren<Text>().text);

            Folk.Seconds(5.1f);
            kin.Health.Status = HealthState.Dead;
            speech.Say("VeryOld");
            Folk.Seconds(2.1f);
            Assert.Null(Bubble(kin));
        }

        static string Playing(Animator animator)
        {
            var clips = animator.GetCurrentAnimatorClipInfo(0);
            return clips.Length == 0 ? null : clips[0].clip.name;
        }

        [Fact]
        public void AnActionPlaysItsAnimationOnTheKinAndItsMirror()
        {
            World.Colony();
            var kin = Folk.Spawn(1)[0];
            var actions = kin.GetComponent<ActionsTaken>();
            var mirror = new GameObject("Portrait").AddComponent<Animator>();
            actions.MirrorAnimation(mirror);
            var fatigue = kin.Health.Fatigue;

            actions.AddAction("Chop");
            Assert.Equal("Chop", actions.CurrentAction);
            Assert.Equal("Chop", Playing(kin.GetComponent<Animator>()));
            Assert.Equal("Chop", Playing(mirror));
            Assert.Equal(fatigue - 0.0003f, kin.Health.Fatigue, 5);

            // Bored Kin stay bored when told to idle; a dead Kin's actions stop.
            actions.AddAction("Bored");
            actions.AddAction("Idle");
            Assert.Equal("Bored", actions.CurrentAction);
            actions.StopMirror();
            actions.AddAction("Die");
            Assert.Equal("Bored", Playing(mirror));
            actions.AddAction("Walking");
            Assert.Equal("Die", actions.CurrentAction);
        }
    }
}
