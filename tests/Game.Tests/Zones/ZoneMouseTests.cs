using Assets.Code.UI.ZoneManagement;
using Assets.Code.Zones;
using Game.Tests.Building;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.Building.Play;

namespace Game.Tests.Zones
{
    /// <summary>The mouse over a zone: its right-click panel (the farm's own panel is shown with the farm, the quarry's here).</summary>
    [Collection("Player")]
    public class ZoneMouseTests
    {
        [Fact]
        public void RightClickOnAFarmZoneOpensItsPanel()
        {
            Tool.Editor();
            // the farm designation (its icon's button pressed, as the editor hides it) on one block opens the panel once
            GameObject.Find("MasterIconPanel").transform.Find("FarmingZone").GetComponent<Button>().onClick.Invoke();
            Tool.AimTop(C(2, Floor - 1, 7));
            Tool.Click();
            World.Until(() => Object.FindObjectOfType<FarmZoneManager>() != null, "the farm zone");
            // Placing the zone opened its panel once. That panel is removed so that only the right
            // click can bring one back.
            foreach (var panel in Object.FindObjectsOfType<FarmingManager>()) Object.Destroy(panel.gameObject);
            World.Frames(2);
            Assert.Null(Object.FindObjectOfType<FarmingManager>());

            // the mouse on the zone, then the right button
            var console = new ConsoleCommands();
            Tool.AimTop(C(2, Floor - 1, 7));
            // A frame passes with the mouse on the zone before the right button is pressed.
            console.Run("frames 1");
            console.Run("key Mouse1");
            Assert.NotNull(Object.FindObjectOfType<FarmingManager>());
            // Nothing may have been logged as an error along the way.
            Assert.Empty(World.Errors);
        }
    }
}
