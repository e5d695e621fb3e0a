/*
 * Plays a new game from the start. It checks that Kin exist, that the starting items include an
 * axe, and that the worker threads logged nothing. A console-driven play-through then gets a block
 * mined and a pick handed to a Kin. The second test runs the host program as its own process,
 * feeding console commands through standard input, to check that the Quit button ends it with a
 * non-zero exit code.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Game;
using Assets.Code.Threading;
using Assets.Code.Utility;
using Host;
using UnityEngine;
using Xunit;

namespace Game.Tests.Start
{
    [Collection("Player")]
    public class StartTests
    {
        [Fact]
        public void NewGameReachesSceneReadyWithKinAndStartingItemsAndKinTakeTheWorkGiven()
        {
            World.NewGame();

            Assert.True(GameManager.SceneReady);
            Assert.NotEmpty(KinInfo.AllKinInfo);
            Assert.Contains(Engine.GlobalInventory.Inventory, i => i.Key.GetDefinition().Name == "Axe" && i.Value > 0);
            World.Frames(100);
            // After 100 frames every KinInfo entry must be non-null and active in the hierarchy.
            Assert.True(KinInfo.AllKinInfo.All(k => k != null && k.gameObject.activeInHierarchy));
            // nothing the world's making did on the worker threads threw (a worker logs and keeps what did)
            Assert.Empty(Wiring.Get<Dictionary<WorkPriority, Worker>>(Engine.WorkFactory, "priorityWorkers").Values.SelectMany(w => w.messages));

            // the README's play-through: the work matrix hands out the tools, then a block is marked for mining
            var console = new ConsoleCommands();
            foreach (var line in new[] { "click WorkAllocation", "frames 100", "click OK", "click OKButton", "click Button", "click Mine", "point 960 540", "key Mouse0", "frames 3" })
                console.Run(line);
            // Single throws unless the clicks queued exactly one work command. The target's
            // position is turned into the terrain coordinate of the marked block.
            var block = Engine.WorkAllocator.Commands.Single().TargetObject.transform.position.ToCoordinate();
            World.Until(() => Engine.TerrainEntity[block].Empty, "a Kin to mine the block");
            // The mining tool the work matrix handed out must be a Pick, found in some Kin's tool
            // burden.
            Assert.Contains(KinInfo.AllKinInfo, k => k.ToolBurden.HasItem(new Item(Engine.BlockManager.CreateBlock("Pick"), 1)));
        }

        [Fact]
        public void QuitButtonEndsTheProgram()
        {
            // Engine.QuitGame kills its own process, so the program runs apart, driven through its standard input.
            var host = typeof(Boot).Assembly.Location;
            // The host assembly is started with dotnet and --skipsplash, working from its own
            // folder.
            var start = new ProcessStartInfo("dotnet", "\"" + host + "\" --skipsplash")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(host)
            };
            using (var process = Process.Start(start))
            {
                process.StandardInput.WriteLine("frames 5");
                process.StandardInput.WriteLine("click Quit");
                // The long frame run keeps the program going well past the 60 s wait unless the
                // Quit ends it.
                process.StandardInput.WriteLine("frames 100000");
                process.StandardInput.Flush();
                Assert.True(process.WaitForExit(60000));
                // The process must end with a non-zero exit code, as it does when it is killed.
                Assert.NotEqual(0, process.ExitCode);
            }
        }
    }
}
