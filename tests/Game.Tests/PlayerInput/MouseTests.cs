/*
 * Checks the RTS camera's zoom through the console's scroll command. A positive scroll must
 * shorten the camera distance and a negative one lengthen it, each compared with the distance just
 * before.
 */
using Assets.Code.UI;
using Assets.Code.Utility;
using Host;
using Xunit;

namespace Game.Tests.PlayerInput
{
    /// <summary>The mouse's axes: the wheel zooms the RTS camera.</summary>
    [Collection("Player")]
    public class MouseTests
    {
        [Fact]
        public void TheMouseWheelZoomsTheCamera()
        {
            World.Editor();
            var rts = Engine.MainCamera.GetComponent<RtsVoxelCamera>();
            var console = new ConsoleCommands();
            var distance = rts.Distance;
            console.Run("scroll 2");
            Assert.True(rts.Distance < distance, "forward zooms in");
            distance = rts.Distance;
            console.Run("scroll -2");
            Assert.True(rts.Distance > distance, "back zooms out");
        }
    }
}
