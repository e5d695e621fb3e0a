/*
 * Checks three message channels: toasts of StatusMessageManager that expire by importance, chat
 * lines of ChatController coloured by importance and echoed as toasts, and the AlertManager queue
 * that shows one alert at a time. Timings are counted in frames of 0.02 s, and in one test also
 * scaled through Time.timeScale.
 */
using System.Linq;
using Assets.Code.Forge;
using Assets.Code.UI;
using Assets.Code.UI.Notifications;
using Code.Forge;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Dialogs
{
    [Collection("Player")]
    public class MessageTests
    {
        [Fact]
        public void StatusToastsFadeAfterFiveSecondsCriticalAfterThirty()
        {
            World.PrefabEditor();
            Assert.Empty(World.Errors);
            var toasts = StatusMessageManager.Instance;
            toasts.gameObject.SetActive(true);
            toasts.DisplayMessage("Fire", MessageImportance.Critical);
            toasts.DisplayMessage("Hello", MessageImportance.Informational);
            UnityPlayer.Frame();
            // The newer toast is listed first.
            Assert.Equal(new[] { "Hello", "Fire" }, Ui.Texts(toasts.transform));

            Assert.Equal(1f, Time.timeScale);
            UnityPlayer.Frames(255); // 5.1 s
            Assert.Equal(new[] { "Fire" }, Ui.Texts(toasts.transform));

            // At timeScale 10 each frame counts 0.2 s, so 126 frames add 25.2 s, and 5.1 + 25.2 =
            // 30.3 s passes the critical toast's 30 s.
            Time.timeScale = 10f;
            UnityPlayer.Frames(126); // 25.2 s more
            Assert.Empty(Ui.Texts(toasts.transform));
        }

        [Fact]
        public void ChatMessageAddsColouredLineAndToast()
        {
            World.PrefabEditor();
            StatusMessageManager.Instance.gameObject.SetActive(true);
            ChatController.Instance.DisplayMessage(MessageImportance.Warning, "Food storage is getting low");
            ChatController.Instance.DisplayMessage(MessageImportance.Relationship, "Wed");
            UnityPlayer.Frame();
            var lines = Ui.Texts(World.Go("Canvas", "ChatEntries").transform);
            // Warning lines are wrapped in yellow and Relationship lines in the hex colour, both
            // as rich-text colour tags.
            Assert.Equal(new[] { "<color=yellow>Food storage is getting low</color>", "<color=#D91793FF>Wed</color>" }, lines);
            // The toasts show the same lines newest first, hence the reversed order.
            Assert.Equal(lines.Reverse(), Ui.Texts(StatusMessageManager.Instance.transform));
        }

        [Fact]
        public void AlertsShowOneAtATimeAndLeftClickRunsCallback()
        {
            World.PrefabEditor();
            Assert.Empty(World.Errors);
            var clicked = 0;
            AlertManager.Instance.Enqueue("Kin is hungry", 1f);
            AlertManager.Instance.Enqueue("A Kin has died", 5f, () => clicked++);
            UnityPlayer.Frame();
            var canvas = GameObject.Find("Canvas").transform;
            // Only the first queued alert shows.
            Assert.Equal(new[] { "Kin is hungry" }, Alerts(canvas));

            // 55 frames (1.1 s) outlast the first alert's 1 s, so the second alert takes its
            // place.
            UnityPlayer.Frames(55);
            Assert.Equal(new[] { "A Kin has died" }, Alerts(canvas));
            var alert = canvas.GetComponentsInChildren<MouseHandler>().First().gameObject;
            // Every MouseHandler on the alert gets the event, and a right-button press must not
            // run the callback.
            foreach (var handler in alert.GetComponents<MouseHandler>())
                handler.OnPointerDown(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right });
            Assert.Equal(0, clicked);
            foreach (var handler in alert.GetComponents<MouseHandler>())
                handler.OnPointerDown(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            // The left button runs the callback exactly once.
            Assert.Equal(1, clicked);

            UnityPlayer.Frames(255);
            // 255 frames (5.1 s) outlast the second alert's 5 s.
            Assert.Empty(Alerts(canvas));
        }

        static string[] Alerts(Transform canvas)
        {
            // One alert can carry several MouseHandlers, so Distinct leaves one text per alert.
            return canvas.GetComponentsInChildren<MouseHandler>().Select(m => m.GetComponent<Text>().text).Distinct().ToArray();
        }
    }
}
