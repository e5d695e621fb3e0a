/*
 * Tests how work reaches the Kin of a colony. Commands made with Colony.Designate are handed by
 * the work allocator only to Kin who are allowed the work, carry its tool, are not restricted and
 * can reach a workplace. Each Kin's command queue orders work by urgency and drops what it cannot
 * do, and WorkPlace hands out spots around a target. Skills grow with use, and the work list,
 * context menu and work allocation matrix drive the same commands and allocations from the UI.
 * Each test opens World.Colony, settles its Kin, then waits on frames with World.Until or
 * UnityPlayer.Frames.
 */
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Commands.Skills;
using Assets.Code.Objects;
using Assets.Code.Pathfinding;
using Assets.Code.Utility;
using Host;
using UnityEngine;
using Xunit;

namespace Game.Tests.Work
{
    [Collection("Player")]
    public class WorkTests
    {
        [Fact]
        public void IdleKinTakesTheNearestWorkAndMinesTheBlock()
        {
            World.Colony();
            var kin = Colony.Settle(1)[0];
            Colony.Allocate(kin, KinInfo.WorkType.LabouringMining, "Pick");
            var spot = kin.transform.position.ToCoordinate();
            // The two targets lie 2 and 6 blocks away along x, and FindTopTerrainBlock moves each
            // one to the top terrain block of its column.
            var near = spot + new Coordinate(2, -1, 0);
            var far = spot + new Coordinate(-6, -1, 0);
            HelperMethods.FindTopTerrainBlock(near.X, near.Z, out near);
            HelperMethods.FindTopTerrainBlock(far.X, far.Z, out far);
            // The far command is designated first, so the Kin taking the near one shows that the
            // choice follows distance rather than order.
            var farCommand = Colony.Designate(ActionType.Mine, far);
            var nearCommand = Colony.Designate(ActionType.Mine, near);
            var block = Engine.TerrainEntity[near].GetDefinition();
            // The test expects a grass block to yield Grass92, and any other block to yield its
            // own kind.
            var yield = Engine.BlockManager.CreateBlock(block.Category == "Grass" ? "Grass92" : block.Name);
            // The yielded item is counted across every inventory entry with that ID before mining
            // starts.
            var before = Engine.GlobalInventory.Inventory.Where(i => i.Key.ID == yield.ID).Sum(i => i.Value);
            var mining = kin.Skills.Skills.First(s => s.SkillName == SkillName.Mining);
            var experience = mining.RatingPct;

            // the first assignment (a Kin whose new work has not begun yet may be handed more)
            Assert.True(World.Until(() => nearCommand.AssignedWorkers.Count + farCommand.AssignedWorkers.Count > 0, 100));
            Assert.Contains(kin.gameObject, nearCommand.AssignedWorkers);
            Assert.Empty(farCommand.AssignedWorkers);

            // Mining counts as done once the block is empty, and the test allows up to 3000 polls
            // for that.
            Assert.True(World.Until(() => Engine.TerrainEntity[near].Empty, 3000));
            Assert.True(nearCommand.Finished);
            Assert.Equal(before + 1, Engine.GlobalInventory.Inventory.Where(i => i.Key.ID == yield.ID).Sum(i => i.Value));
            Assert.True(mining.RatingPct > experience);
            // Mining leaves a particle system whose name starts with Particles/Mine in the scene.
            Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), p => p.name.StartsWith("Particles/Mine"));
        }

        [Fact]
        public void KinMineEveryBlockOfAMineDragOverTheGround()
        {
            World.Colony();
            var kin = Colony.Settle(1)[0];
            Colony.Allocate(kin, KinInfo.WorkType.LabouringMining, "Pick");
            // The camera is pointed down at the area so the drag lands on the floor blocks.
            Game.Tests.Building.Tool.View(World.Ground(4, 4).ToVector3(), 0, 89, 14);
            GameObject.Find("MasterIconPanel").transform.Find("Mine").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            UnityPlayer.Frame();
            // 5 x 2 blocks of the floor (y 0, one block thick: each keeps a neighbour to stand on), a drag from the first to the last
            Game.Tests.Building.DragTests.Drag(Camera.main.WorldToScreenPoint(new Vector3(2.5f, 0.99f, 3.5f)), Camera.main.WorldToScreenPoint(new Vector3(6.5f, 0.99f, 4.5f)));
            // The iterator covers x 2 to 6 and z 3 to 4 at y 0, which is 5 x 2 = 10 blocks and
            // matches the number of unfinished mine commands.
            var blocks = new CubicIterator(new Coordinate(2, 0, 3), new Coordinate(6, 0, 4)).ToArray();
            Assert.Equal(10, Engine.WorkAllocator.Commands.Count(c => c.Action.ActionType == ActionType.Mine && !c.Finished));

            // Game time runs ten times faster so all ten blocks are mined within the wait.
            Time.timeScale = 10f;
            Assert.True(World.Until(() => blocks.All(c => Engine.TerrainEntity[c].Empty), 6000));
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void WorkGoesOnlyToAllowedEquippedUnrestrictedKinThatCanReachIt()
        {
            World.Colony();
            var kin = Colony.Settle(1)[0];
            var spot = kin.transform.position.ToCoordinate();
            HelperMethods.FindTopTerrainBlock(spot.X + 2, spot.Z, out Coordinate block);
            var command = Colony.Designate(ActionType.Mine, block);
            // This target is six blocks below the surface one and has no reachable workplace, so
            // it must never get a worker.
            var buried = Colony.Designate(ActionType.Mine, block + new Coordinate(0, -6, 0));
            UnityPlayer.Frames(60);
            // The Kin gets nothing until it is allowed the work type.
            Assert.Empty(command.AssignedWorkers);

            kin.SetWorkable(KinInfo.WorkType.LabouringMining, true);
            UnityPlayer.Frames(60);
            // Even when allowed, the Kin still gets nothing without a pick.
            Assert.Empty(command.AssignedWorkers);

            kin.ToolBurden.AddToInventory("Pick", 1);
            // A restriction to another worker keeps this Kin out even once it is equipped.
            command.AddRestrictedWorker(new GameObject("Someone else"));
            UnityPlayer.Frames(60);
            Assert.Empty(command.AssignedWorkers);
            Assert.Empty(buried.AssignedWorkers);

            // ToList copies the restricted workers first, so the removals do not run over the
            // collection they change.
            command.RestrictedWorkers.ToList().ForEach(w => command.RemoveRestrictedWorker(w));
            Assert.True(World.Until(() => command.AssignedWorkers.Contains(kin.gameObject), 60));
            Assert.Empty(buried.AssignedWorkers);
        }

        [Fact]
        public void WorkIsHandedOutAmongManyCommandsWhileTargetsAreGone()
        {
            World.Colony();
            var kin = Colony.Settle(1)[0];
            // Seventeen commands run along x -8 to 8 at z 6, so indexes 0, 8 and 16 are the
            // targets at x -8, 0 and 8.
            var commands = Enumerable.Range(-8, 17).Select(x => Colony.Designate(ActionType.Mine, World.Ground(x, 6))).ToArray();
            foreach (var i in new[] { 0, 8, 16 }) Object.Destroy(commands[i].TargetObject); // gone before the allocator's maintenance drops their commands
            UnityPlayer.Frame();
            Colony.Allocate(kin, KinInfo.WorkType.LabouringMining, "Pick");

            Assert.True(World.Until(() => commands.Any(c => c.AssignedWorkers.Contains(kin.gameObject)), 300));
            Assert.Empty(World.Errors);

            commands[1].AssignWorker(null); // a worker gone from a command: the maintenance still drops the commands of gone targets
            // The test polls up to 700 times for maintenance to drop the first of the commands
            // whose target was destroyed.
            Assert.True(World.FastUntil(() => !Engine.WorkAllocator.Commands.Contains(commands[0]), 700));
        }

        [Fact]
        public void CommandQueueRunsTheMostUrgentWorkAndDropsWhatItCannotDo()
        {
            World.Colony();
            var kin = Colony.Settle(1)[0];
            Colony.Allocate(kin, KinInfo.WorkType.LabouringMining, "Pick");
            var queue = kin.CommandQueue;
            var spot = kin.transform.position.ToCoordinate();
            HelperMethods.FindTopTerrainBlock(spot.X + 2, spot.Z, out Coordinate block);
            var mine = Colony.Designate(ActionType.Mine, block);
            // This waits until the allocator has put the mine command into the Kin's own queue.
            Assert.True(World.Until(() => queue.HasCommand(mine), 300));

            var later = Colony.Designate(ActionType.Till, block + Coordinate.Left);
            var target = Object.Instantiate(Resources.Load<GameObject>("Command Target"));
            target.transform.position = kin.transform.position;
            // Till and Attack are added directly, and Attack, though added last, is expected at
            // the front of the queue.
            queue.AddWork(new Command(later, later.TargetObject));
            queue.AddWork(new Command(ActionAdder.AddAction(target, ActionType.Attack), target));
            Assert.Equal(ActionType.Attack, queue.CommandWorkQueue.First().Action.ActionType);
            // Mine, Till and Attack give three entries.
            Assert.Equal(3, queue.CommandWorkQueue.Count());
            queue.RemoveWork(ActionType.Attack);
            Assert.False(queue.HasActionType(ActionType.Attack));
            Assert.True(queue.HasActionType(ActionType.Mine));

            // Clearing the queue also takes the Kin off the mine command.
            queue.RemoveAllWork();
            Assert.False(queue.HasWork);
            Assert.Empty(mine.AssignedWorkers);

            // Without its pick, the Kin's queue drops a mine command added directly within 30
            // frames, and the block stays in place.
            kin.ToolBurden.RemoveItem(new Item(Engine.BlockManager.CreateBlock("Pick"), 1));
            var unequipped = Colony.Designate(ActionType.Mine, block);
            queue.AddWork(new Command(unequipped, unequipped.TargetObject));
            UnityPlayer.Frames(30);
            Assert.False(queue.HasCommand(unequipped));
            Assert.True(Engine.TerrainEntity[block].ID != 0);
        }

        [Fact]
        public void WorkPlaceHandsOutTheNearestFreeSpotsAndTakesRejectedOnesBack()
        {
            World.Colony();
            var target = Object.Instantiate(Resources.Load<GameObject>("Command Target"));
            target.transform.position = World.Ground(0, 0).ToVector3();
            var wp = target.AddComponent<WorkPlace>();
            GameObject a = new GameObject("A"), b = new GameObject("B");

            // A new workplace is empty, yet the test expects 26 locations once a worker is
            // assigned, though none were added here.
            Assert.True(wp.Empty);
            Assert.True(wp.AssignWorker(a, out Coordinate spotA));
            Assert.Equal(26, wp.AllLocations.Count());
            // A squared length of 1 means one of the six face-adjacent spots, the nearest kind.
            Assert.Equal(1, spotA.LengthSquared());
            // Asking again for the same worker returns the spot it already holds.
            Assert.True(wp.AssignWorker(a, out Coordinate again));
            Assert.Equal(spotA, again);
            Assert.True(wp.AssignWorker(b, out Coordinate spotB));
            Assert.NotEqual(spotA, spotB);

            // Rejecting B's spot unassigns B, and B's next assignment avoids that spot.
            wp.RejectLocation(spotB, b);
            Assert.False(wp.IsAssigned(b));
            Assert.True(wp.AssignWorker(b, out Coordinate other));
            Assert.NotEqual(spotB, other);
            wp.UnAssignWorker(a);
            Assert.False(wp.IsAssigned(a));

            // With every location rejected, assignment fails.
            foreach (var c in wp.AllLocations.ToArray()) wp.RejectLocation(c);
            Assert.True(wp.AllRejected);
            Assert.False(wp.AssignWorker(a, out _));
            // A reset straight away leaves the locations rejected, while the reset after 501
            // frames frees them again.
            wp.ResetLocations();
            Assert.True(wp.AllRejected);
            UnityPlayer.Frames(501);
            wp.ResetLocations();
            Assert.True(wp.IsPlaceAvailable);
            Assert.True(wp.AssignWorker(a, out Coordinate held));
            // a place disabled once handed out (a mine's spot above its block) is not handed out again
            wp.DisableLocation(held);
            Assert.True(wp.AssignWorker(a, out Coordinate moved));
            Assert.NotEqual(held, moved);
        }

        [Fact]
        public void ActionAdderGivesEachActionTypeItsAction()
        {
            World.Colony();
            // Every listed type must come back as an action of that type, and that action is the
            // target's BaseAction component.
            var types = new[] { ActionType.AnimalDie, ActionType.AnimalEat, ActionType.Chop, ActionType.Die, ActionType.Eat, ActionType.Herd,
                ActionType.KillAnimal, ActionType.Mine, ActionType.Plant, ActionType.Sleep, ActionType.TreeFall, ActionType.Till, ActionType.Harvest,
                ActionType.CraftItem, ActionType.Collect, ActionType.AssignBed, ActionType.RemoveObject, ActionType.Milk, ActionType.Shear,
                ActionType.Operate, ActionType.Cook, ActionType.Research, ActionType.Attack };
            foreach (var type in types)
            {
                var target = Object.Instantiate(Resources.Load<GameObject>("Command Target"));
                // KillAnimal gets an AnimalInfo on its target before its action is added.
                if (type == ActionType.KillAnimal) target.AddComponent<AnimalInfo>();
                var action = ActionAdder.AddAction(target, type);
                Assert.Equal(type, action.ActionType);
                Assert.Same(action, target.GetComponent<BaseAction>());
            }
            // Carry is not among the handled types and throws UnityException.
            Assert.Throws<UnityException>(() => ActionAdder.AddAction(new GameObject(), ActionType.Carry));
        }

        [Fact]
        public void SkillsGrowWithUseAndGateWork()
        {
            // A skill at rating 9 rises with use: 999 uses bring it just short of the next rating,
            // past 0.99, and 2000 more reach 10 with a single change event.
            var skill = new Skill(SkillName.Mining, 9);
            int raised = 0;
            skill.SkillRatingChanged += () => raised++;
            for (int i = 0; i < 999; i++) skill.IncreaseExperience();
            Assert.Equal(9, skill.Rating);
            Assert.True(skill.RatingPct > 0.99f);
            for (int i = 0; i < 2000; i++) skill.IncreaseExperience();
            Assert.Equal(10, skill.Rating);
            Assert.Equal(1, raised);

            World.Colony();
            var kin = Colony.Settle(1)[0];
            var skills = kin.Skills;
            skills.RemoveSkills();
            skills.AddSkill(SkillName.Mining, 3);
            // Adding Mining a second time leaves one entry, and HasSkill reports rating 3 but not
            // 4.
            skills.AddSkill(SkillName.Mining, 7);
            Assert.Single(skills.Skills);
            Assert.True(skills.HasSkill(SkillName.Mining, 3));
            Assert.False(skills.HasSkill(new Skill(SkillName.Mining, 4)));
            Assert.False(skills.HasSkill(SkillName.Farming, 1));
            // A null skill counts as held, a missing skill rates 0, and SkillName.None cannot be
            // added.
            Assert.True(skills.HasSkill(null));
            Assert.Equal(0, skills.GetSkillRating(SkillName.Farming));
            Assert.Throws<System.InvalidOperationException>(() => skills.AddSkill(SkillName.None, 1));
            // Random assignment gives one to three skills, each rated 1 to 3.
            skills.AssignRandomSkills();
            Assert.InRange(skills.Skills.Length, 1, 3);
            Assert.All(skills.Skills, s => Assert.InRange(s.Rating, 1, 3));
        }

        [Fact]
        public void WorkListShowsEachCommandWithItsKinUntilItIsGone()
        {
            World.Colony();
            var kin = Colony.Settle(1)[0];
            Colony.Allocate(kin, KinInfo.WorkType.LabouringMining, "Pick");
            World.Click("WorkList");
            var panel = World.Go("Canvas", "WorkManager");
            Assert.True(panel.activeSelf);
            var spot = kin.transform.position.ToCoordinate();
            var mine = Colony.Designate(ActionType.Mine, World.Ground(spot.X + 2, spot.Z) + Coordinate.Down);
            var other = Colony.Designate(ActionType.Mine, World.Ground(spot.X - 2, spot.Z + 2) + Coordinate.Down);
            // The panel shows one row per command, and both rows name the Mine action.
            Assert.Equal(2, panel.transform.childCount);
            Assert.All(panel.transform.Cast<Transform>(), row => Assert.Equal(mine.Action.FriendlyName, row.Find("Name").GetComponent<UnityEngine.UI.Text>().text));

            // the list follows the work: the Kin on a command once it changes, a removed command's row gone
            Assert.True(World.Until(() => mine.AssignedWorkers.Count + other.AssignedWorkers.Count > 0, 200));
            // The command without a Kin is removed, so the single remaining row must list the
            // assigned Kin's full name.
            Engine.WorkAllocator.RemoveCommand(mine.AssignedWorkers.Count > 0 ? other : mine, true, true);
            UnityPlayer.Frame();
            var row = panel.transform.Cast<Transform>().Single();
            Assert.Equal(kin.FullName, row.Find("Assignees").GetComponentInChildren<UnityEngine.UI.Text>().text);

            // A second click on WorkList closes the panel.
            World.Click("WorkList");
            Assert.False(panel.activeSelf);
        }
    
        [Fact]
        public void ContextMenuOffersTheObjectsActionsAndItsButtonOrdersThem()
        {
            World.Colony();
            var kin = Colony.Settle(1)[0];
            var chicken = Game.Tests.Animals.Herd.Spawn("Chicken", World.Ground(4, 4));
            var actions = chicken.GetComponent<ContextActions>();
            var menu = Object.FindObjectOfType<Assets.Code.UI.ContextMenu.ContextMenuBuilder>();

            // Built for the chicken alone, the menu offers Hunt and Shepherd, both disabled while
            // no Kin is allowed either kind of work.
            menu.SetAffectedObjects(new[] { chicken });
            menu.Build();
            var buttons = menu.GetComponentsInChildren<UnityEngine.UI.Button>(true);
            Assert.Equal(new[] { "Hunt", "Shepherd" }, buttons.Select(b => b.GetComponentInChildren<UnityEngine.UI.Text>().text).OrderBy(t => t));
            Assert.All(buttons, b => Assert.False(b.interactable));

            // Allowing hunting with an axe enables Hunt only, and Shepherd stays disabled.
            Colony.Allocate(kin, KinInfo.WorkType.FarmingHunting, "Axe");
            menu.Build();
            UnityPlayer.Frame(); // shown a frame: its entries' tooltips start
            var hunt = menu.GetComponentsInChildren<UnityEngine.UI.Button>(true).Single(b => b.interactable);
            Assert.Equal("Hunt", hunt.GetComponentInChildren<UnityEngine.UI.Text>().text);
            World.Click("Hunt"); // the entry of that text; the order reaches the server through its RPC in the frame after
            Assert.Single(Engine.WorkAllocator.Commands, c => c.TargetObject == chicken && c.Action.ActionType == ActionType.KillAnimal);

            // RemoveWork on the chicken's actions drops its command from the allocator within a
            // frame.
            actions.RemoveWork(ActionType.KillAnimal);
            UnityPlayer.Frame();
            Assert.DoesNotContain(Engine.WorkAllocator.Commands, c => c.TargetObject == chicken);
            // Disabling Herd and enabling it again leaves Herd among the actions with nothing
            // disabled.
            actions.DisableAction(ActionType.Herd, "Not now");
            actions.EnableAction(ActionType.Herd);
            Assert.Contains(actions.Actions, a => a.ActionType == ActionType.Herd);
            Assert.Empty(actions.DisabledActions);
        }
    
        [Fact]
        public void TickingWorkInTheMatrixHandsTheKinItsToolAndOkNagsAboutUnassignedWork()
        {
            World.Colony();
            var kin = Colony.Settle(1)[0];
            // The matrix is a sibling of the taskbar and is reached through their shared parent.
            var matrix = Object.FindObjectOfType<Assets.Code.UI.Taskbar.TaskbarManager>().transform.parent.Find("WorkAllocationMatrix").gameObject;
            matrix.SetActive(true);
            UnityPlayer.Frame();
            var picks = World.Stock("Pick");
            var mining = matrix.GetComponentsInChildren<UnityEngine.UI.Toggle>(true).Single(t => t.transform.parent.name == "TickboxMining");
            Assert.True(mining.interactable);

            // Ticking mining allocates the Kin to Mine and moves one pick from stock onto its tool
            // belt.
            mining.isOn = true;
            Assert.True(kin.IsAllocatedTo(ActionType.Mine));
            Assert.True(kin.ToolBurden.HasItem(new Item(Engine.BlockManager.CreateBlock("Pick"), 1)));
            Assert.Equal(picks - 1, World.Stock("Pick"));

            // OK, with work types still unassigned, shows the message and keeps the matrix open,
            // and the message's own OK button closes the matrix.
            matrix.transform.Find("OK").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            var nag = matrix.transform.Find("workTypeNotAssignedMessage").gameObject;
            Assert.True(nag.activeSelf);
            Assert.True(matrix.activeSelf);
            nag.transform.Find("OKButton").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.False(matrix.activeSelf);

            // Reopened, the matrix still shows the tick, and unticking it puts the pick back in
            // stock.
            matrix.SetActive(true);
            UnityPlayer.Frame();
            mining = matrix.GetComponentsInChildren<UnityEngine.UI.Toggle>(true).Single(t => t.transform.parent.name == "TickboxMining");
            Assert.True(mining.isOn);
            mining.isOn = false;
            Assert.False(kin.ToolBurden.HasItem(new Item(Engine.BlockManager.CreateBlock("Pick"), 1)));
            Assert.Equal(picks, World.Stock("Pick"));
        }

        [Fact]
        public void EachKinsRowTicksThatKinsWork()
        {
            World.Colony();
            var kin = Colony.Settle(2);
            // The second Kin is renamed so its row can be told apart by full name, and clicking
            // that row's mining tick allocates only that Kin.
            kin[1].SetFirstName("Second");
            Object.FindObjectOfType<Assets.Code.UI.Taskbar.TaskbarManager>().transform.parent.Find("WorkAllocationMatrix").gameObject.SetActive(true);
            UnityPlayer.Frame();
            World.Click(kin[1].FullName + "/TickboxMining");
            Assert.True(kin[1].IsAllocatedTo(ActionType.Mine));
            Assert.False(kin[0].IsAllocatedTo(ActionType.Mine));
        }
    }
}
