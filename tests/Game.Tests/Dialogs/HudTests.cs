/*
 * Checks the in-game HUD of a loaded save: the timed tips of NotificationManager and the meal,
 * energy and Kin counts of QuantityPanel. Each test makes its own save and deletes it in finally.
 */
using System.Linq;
using Assets.Code.UI;
using Assets.Code.UI.Notifications;
using Assets.Code.Utility;
using Host;
using UnityEngine;
using Xunit;

namespace Game.Tests.Dialogs
{
    [Collection("Player")]
    public class HudTests
    {
        [Fact]
        public void TimedTipShowsOnceWhenItsTimeComes()
        {
            // The random suffix keeps each test's save folder separate.
            var save = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                Ui.LoadedGame(save);
                var tips = Object.FindObjectOfType<NotificationManager>();
                var list = Wiring.Get<NotificationManager.TimedNotification[]>(tips, "timedNotifications");
                Assert.True(World.FastUntil(() => list[0].Triggered, 2000)); // the first tip's 30 s, checked every 5 s
                // Only the first tip has fired; the second is still pending.
                Assert.False(list[1].Triggered);
                // Ordering by length puts the shorter heading before the message, which matches
                // the expected array.
                Assert.Equal(new[] { list[0].Heading, list[0].Message }, Ui.Texts(tips.transform).OrderBy(t => t.Length));
            }
            finally
            {
                Ui.DeleteSave(save);
            }
        }

        [Fact]
        public void HudCountsKinEnergyAndMealsFromInventory()
        {
            var save = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                Ui.LoadedGame(save);
                var panel = Object.FindObjectOfType<QuantityPanel>().transform;
                Engine.GlobalInventory.AddToInventory("Carrot", 8);
                Engine.GlobalInventory.AddToInventory("Roast Chicken", 3);
                Engine.GlobalInventory.AddToInventory("Chicken Meat", 5);
                // 55 frames (1.1 s) give the panel time to recount the items just added.
                UnityPlayer.Frames(55);
                var texts = Ui.Texts(panel);
                Assert.Contains("2 Raw Meals", texts);
                Assert.Contains("3 Basic Meals", texts);
                Assert.Contains("0 Gourmet Meals", texts);
                Assert.Contains("0 pU/0 pU", texts);
                UnityPlayer.Frames(950); // the Kin count shows when it changes, else every 20 s
                // 55 + 950 frames is 1005 frames, about 20.1 s, just past the 20 s refresh.
                Assert.Contains("0 Kin", Ui.Texts(panel));
            }
            finally
            {
                Ui.DeleteSave(save);
            }
        }
    }
}
