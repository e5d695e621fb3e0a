/*
 * Places six kinds of furniture, machines and a door from the building taskbar's object panel in
 * the played editor world. It then checks that each sits one cell above the aimed ground block and
 * has its working parts set up. The loop picks each kind and clicks it onto a grid of ground tops.
 * Each placed object is then found by its ObjectName among tracked objects, and its components are
 * checked one kind at a time.
 */
using System.Linq;
using Assets.Code.Game;
using Assets.Code.Objects;
using Assets.Code.Utility;
using Code.Relationships;
using Host;
using UnityEngine;
using Xunit;
using static Game.Tests.Building.Play;

namespace Game.Tests.Building
{
    /// <summary>The colony's furniture and machines, placed from the building taskbar's object panel in the played editor world.</summary>
    [Collection("Player")]
    public class FurnitureTests
    {
        [Fact]
        public void FurnitureMachinesDeskAndDoorArePlacedFromTheObjectPanelReadyToUse()
        {
            Tool.Editor();
            GameManager.GameMode = GameMode.New; // in the prefab editor a placed object is a dummy: the same world, played
            var bar = Tool.OpenBuilding();
            Tool.Tap(bar, "objects");
            var kinds = new[] { "Bed", "Cot", "Table", "CraftingBench", "ResearchDesk", "Door" };
            for (int i = 0; i < kinds.Length; i++)
            {
                Tool.Pick(bar, kinds[i]);
                // A 3 by 2 grid: i % 3 gives x 2, 4, 6, and i / 3 gives z 3 or 6. The ResearchDesk
                // (i 4) is aimed at x 4, z 6. The aim is the ground top at Floor−1, so the object
                // lands at Floor.
                Tool.AimTop(C(2 + 2 * (i % 3), Floor - 1, 3 + 3 * (i / 3)));
                Tool.Click();
            }

            // Single fails if a kind was placed twice or not at all.
            var placed = kinds.Select(k => Engine.ObjectTracker.TrackedObjects.Single(g => g != null && g.GetComponent<ObjectDetails>() != null && g.GetComponent<ObjectDetails>().ObjectName == k)).ToArray();
            Assert.Equal(kinds.Select((k, i) => C(2 + 2 * (i % 3), Floor, 3 + 3 * (i / 3))), placed.Select(p => p.transform.position.ToCoordinate()));
            Assert.Equal(99, Tool.Count("Bed"));
            Assert.False(placed[0].GetComponent<Bed>().HasOwner);
            Assert.Empty(placed[0].GetComponent<ContextActions>().Actions.Where(a => a == null));
            Assert.False(placed[1].GetComponent<CotController>().HasBabby);
            // ReserveChair must succeed on a fresh table and hand out a chair tagged "Table".
            Assert.True(placed[2].GetComponent<Table>().ReserveChair(out GameObject chair));
            Assert.True(chair.CompareTag("Table"));
            // Looks the component up by the type that Make.T returns for the name
            // "CraftingManager".
            Assert.NotNull(placed[3].GetComponent(Make.T("CraftingManager")));
            Assert.NotNull(placed[4].GetComponent<ResearchDesk>().SittingPosition);
            Assert.True(placed[4].CompareTag("ResearchDesk"));
            // A new door starts in the "Close" action.
            Assert.Equal("Close", placed[5].GetComponentInChildren<Assets.Code.Attributes.ActionsTaken>().CurrentAction);
            Assert.Empty(World.Errors);
        }
    }
}
