/*
 * Tests single UI widgets built in code, plus flows through the played game. The widget tests
 * cover the power warning marker, tooltips and their delay, a disabled button's tooltip, taskbar
 * toggles, a colour pulse, the selection rectangle and a right-click popup. One flow runs the
 * tutorial from the main menu to its exit. Others check the first-use dialogs and taskbar icon
 * states in a loaded save, which is deleted in finally.
 */
using System.Linq;
using Assets.Code.Tutorial;
using Assets.Code.UI;
using Assets.Code.UI.Crafting;
using Assets.Code.UI.Selection;
using Assets.Code.Utility;
using Host;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Dialogs
{
    [Collection("Player")]
    public class WidgetTests
    {
        /// <summary>A UI object made inactive, given its components, then woken as a scene does.</summary>
        static GameObject Widget(string name, Transform parent, System.Action<GameObject> build)
        {
            // Kept inactive until build has run, so each added component's Awake and OnEnable see
            // its fields already set.
            var go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<RectTransform>();
            // Passing false keeps the RectTransform's local values instead of preserving its world
            // position.
            if (parent != null) go.transform.SetParent(parent, false);
            build(go);
            go.SetActive(true);
            return go;
        }

        static Transform Canvas
        {
            // Looked up on every access, so the Canvas of a freshly built scene is the one found.
            get { return GameObject.Find("Canvas").transform; }
        }

        [Fact]
        public void PowerIndicatorShowsWarningMarkerWhileUnpowered()
        {
            World.PrefabEditor();
            var lamp = new GameObject("Lamp");
            lamp.transform.position = new Vector3(2, 10, 2);
            // The indicator is a child of the lamp, and its imagePrefab is wired to the marker
            // from UiPrefabs.
            var indicator = Widget("PowerIndicator", lamp.transform, go => Host.Wiring.Set(go.AddComponent<PowerIndicator>(), "imagePrefab", Host.UiPrefabs.Marker));
            UnityPlayer.Frame();
            // The marker is expected as the Canvas's first child.
            var marker = Canvas.GetChild(0);
            Assert.StartsWith("Not receiving energy", marker.GetComponent<TooltipTrigger>().ToolTipText);
            // The marker sits at the screen point of the lamp's position plus HalfVector3.
            Assert.Equal(Camera.main.WorldToScreenPoint(lamp.transform.position + HelperMethods.HalfVector3), marker.position);

            indicator.SetActive(false);
            UnityPlayer.Frame();
            // Disabling the indicator removes the marker, and Unity's == treats the destroyed
            // marker as null.
            Assert.True(marker == null);
        }

        /// <summary>The pointer entering or leaving: the trigger's entries of that kind (the game's own listeners) run.</summary>
        static void Pointer(EventTrigger trigger, EventTriggerType kind)
        {
            foreach (var entry in trigger.triggers.Where(e => e.eventID == kind)) entry.callback.Invoke(new PointerEventData(EventSystem.current));
        }

        [Fact]
        public void TooltipOpensAfterDelayAndClosesOnExit()
        {
            World.PrefabEditor();
            TooltipTrigger tip = null;
            var button = Widget("CraftButton", Canvas, go => { go.AddComponent<Button>(); tip = go.AddComponent<TooltipTrigger>(); tip.ToolTipText = "Craft a bed\\nNeeds wood"; });
            UnityPlayer.Frame();
            // After a frame the button is expected to carry an EventTrigger, whose entries Pointer
            // runs.
            var trigger = button.GetComponent<EventTrigger>();
            Pointer(trigger, EventTriggerType.PointerEnter);
            UnityPlayer.Frames(20); // 0.4 s
            Assert.False(tip.Activated);
            // The tooltip is not shown at 20 frames (0.4 s) but is shown at 26 (0.52 s), so the
            // delay lies between the two.
            UnityPlayer.Frames(6);
            Assert.True(tip.Activated);
            // The source holds a backslash followed by n, but the shown text has a real newline,
            // so the tooltip turns that escape into a line break; exactly one Text shows it.
            var shown = Object.FindObjectsOfType<Text>().Where(t => t.text == "Craft a bed\nNeeds wood").ToArray();
            Assert.Single(shown);

            Pointer(trigger, EventTriggerType.PointerExit);
            UnityPlayer.Frames(2);
            Assert.False(tip.Activated);
            // Leaving destroys the shown text within two frames.
            Assert.True(shown[0] == null);

            tip.ToolTipText = "";
            Pointer(trigger, EventTriggerType.PointerEnter);
            UnityPlayer.Frames(30);
            // With empty text the tooltip stays off even 30 frames (0.6 s) after the pointer
            // enters.
            Assert.False(tip.Activated);
        }

        [Fact]
        public void DisabledButtonExplainsItselfOnHover()
        {
            World.PrefabEditor();
            var tip = Widget("Tip", Canvas, go => go.AddComponent<TooltipTrigger>().ToolTipText = "Research this first").GetComponent<TooltipTrigger>();
            var button = Widget("ResearchButton", Canvas, go => go.AddComponent<Button>()).GetComponent<Button>();
            var launcher = Widget("Launcher", Canvas, go =>
            {
                var l = go.AddComponent<NonInteractiveTooltipLauncher>();
                Host.Wiring.Set(l, "tooltip", tip);
                Host.Wiring.Set(l, "button", button);
            }).GetComponent<NonInteractiveTooltipLauncher>();
            UnityPlayer.Frame();
            // While the button is interactable, hovering shows nothing.
            launcher.PointerOver();
            Assert.False(tip.Activated);
            button.interactable = false;
            launcher.PointerOver();
            // Once the button is not interactable, the tooltip opens on the hover call itself,
            // without waiting any frames.
            Assert.True(tip.Activated);
            launcher.PointerExit();
            UnityPlayer.Frames(2);
            Assert.False(tip.Activated);
        }

        [Fact]
        public void TutorialFromTheMainMenuRunsStepByStepToItsEnd()
        {
            World.Menu();
            World.Click("Tutorial");
            World.Click("StartTutorial");
            // Waits until MainScene is built and its GameManager exists before touching its UI.
            World.Until(() => Scenes.LastBuilt == "MainScene" && Assets.Code.Game.GameManager.Instance != null, "the new game's scene");
            World.Frames(2);
            World.Text("SeedInput", "kin"); // the tutorial's world is its descriptor's, whatever the seed panel held
            World.Click("Large");
            World.Click("Translocate");
            // Large was clicked, yet the world comes out Small, with the tutorial's fixed seed.
            Assert.Equal(-932308, Assets.Code.Game.GameManager.Instance.Seed);
            Assert.Equal(Assets.Code.Entities.WorldSize.Small, Engine.ChunkManager.WorldSize);
            World.Ready();
            World.Until(() => World.Go("Canvas", "TutorialSequence").activeSelf, "the tutorial");
            var panel = World.Go("Canvas", "Objectives").transform;
            // The five objectives are read from the Label texts, in this order.
            Assert.Equal(new[] { "Select a Kin", "Order a Kin to Move", "Open a Kin Profile", "Craft a Bed", "Place the Bed" },
                panel.GetComponentsInChildren<Text>().Where(t => t.name == "Label").Select(t => t.text));
            Assert.True(World.Go("Canvas", "StepSelectKin").activeSelf);

            World.Until(() => Assets.Code.Attributes.KinInfo.AllKin.Any(k => k != null), "the first Kin");
            // Clicking Idle completes the select step, and StepMoveKin comes next.
            World.Click("Idle");
            World.Until(() => World.Go("Canvas", "StepMoveKin").activeSelf, "the next step");
            Assert.False(World.Go("Canvas", "StepSelectKin").activeSelf);
            // Objectives one and four are ticked: the Kin was selected, and the bed counts as
            // crafted.
            Assert.Equal(new[] { true, false, false, true, false }, panel.GetComponentsInChildren<Toggle>().Select(t => t.isOn));

            // Right-click the ground, click the Kin (its card opens), the bed brought along counts as crafted, place it.
            var kin = Controls.Instance.selectedGameObjects[0];
            // A right click at a fixed screen point orders the selected Kin to move there.
            Input.mousePosition = new Vector3(700f, 400f, 0f);
            Building.Tool.Press(KeyCode.Mouse1);
            World.Until(() => World.Go("Canvas", "StepLaunchProfile").activeSelf, "the profile step");
            // the Kin walks to the spot: with the others put aside (a click over two selects both, and no card opens),
            // it is clicked where it stands until its card opens
            foreach (var other in Assets.Code.Attributes.KinInfo.AllKin.Where(k => k != null && k != kin).ToList()) other.SetActive(false);
            // At most ten tries, each waiting up to 100 frames for the place-bed step.
            for (int i = 0; i < 10 && !World.Go("Canvas", "StepPlaceBed").activeSelf; i++)
            {
                // Aimed at the collider's centre, wherever the walk has taken the Kin.
                Building.Tool.Aim(kin.GetComponent<Collider>().bounds.center);
                UnityPlayer.HoldKey(KeyCode.Mouse0, true);
                UnityPlayer.Frames(3);
                UnityPlayer.HoldKey(KeyCode.Mouse0, false);
                World.Until(() => World.Go("Canvas", "StepPlaceBed").activeSelf, 100);
            }
            World.Until(() => World.Go("Canvas", "StepPlaceBed").activeSelf, "the bed step");
            World.Click("Build");
            World.Click("objects");
            World.Click("Bed");
            var at = kin.transform.position.ToCoordinate();
            // The bed goes three cells off the Kin in x and z, aimed at the top of the block under
            // that ground cell.
            Building.Tool.AimTop(World.Ground(at.X + 3, at.Z + 3) + Coordinate.Down);
            Building.Tool.Click();
            World.Until(() => World.Go("Canvas", "ExitPanel").activeSelf, "the end of the tutorial");
            World.Click("ExitTutorial");
            World.Until(() => Scenes.LastBuilt == "MainMenuScene", "the main menu");
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void FirstUseDialogsShowOnlyTheFirstTime()
        {
            var save = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                Ui.LoadedGame(save);
                // Each entry pairs a taskbar button with its first-use dialog, split at the space.
                foreach (var pair in new[] { "Mine MineFirstUse", "Build BuildFirstUse", "Designs DesignsFirstUse" }.Select(p => p.Split(' ')))
                {
                    World.Click(pair[0]);
                    var dialog = World.Go("Canvas", pair[1]);
                    Assert.True(dialog.activeSelf, pair[1]);
                    Assert.NotEmpty(dialog.GetComponentInChildren<Text>().text);
                    World.Click(pair[1] + "OK");
                    Assert.False(dialog.activeSelf, pair[1]);
                    var close = pair[0] == "Mine" ? "Mine" : "quitButton"; // back to the main taskbar
                    World.Click(close);
                    // Opening the same tool again must not bring the dialog back.
                    World.Click(pair[0]);
                    Assert.False(dialog.activeSelf, pair[1] + " again");
                    World.Click(close);
                }
                // The Mine dialog's first use is recorded as 1 under MineFirstTime in PlayerPrefs.
                Assert.Equal(1, PlayerPrefs.GetInt("MineFirstTime"));
                Assert.Empty(World.Errors);
            }
            finally
            {
                Ui.DeleteSave(save);
            }
        }

        [Fact]
        public void TaskbarIconsStayPressedWhileInUseAndGreyOutWhenDisabled()
        {
            var save = "test " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                Ui.LoadedGame(save);
                var mine = World.Go("Canvas", "MasterIconPanel").transform.Find("Mine");
                World.Click("Mine");
                // While its tool is open the Mine icon stays pressed: Clicked is set and the
                // normal colour is ClickedColour.
                Assert.True(mine.GetComponent<ButtonManager>().Clicked);
                Assert.Equal(mine.GetComponent<ButtonManager>().ClickedColour, mine.GetComponent<Button>().colors.normalColor);
                UnityPlayer.PressKey(KeyCode.Escape); // a pressed icon: Esc goes back rather than opening the menu
                World.Frames(2);
                Assert.False(mine.GetComponent<ButtonManager>().Clicked);
                // Esc closed the tool without opening the game menu.
                Assert.False(World.Go("Canvas", "GameMenu").activeSelf);

                var label = mine.Find("Text").GetComponent<Text>();
                var colour = label.color;
                mine.GetComponent<Button>().interactable = false;
                World.Frames(1);
                // A non-interactable icon greys both its label and its image.
                Assert.Equal(Color.gray, label.color);
                Assert.Equal(Color.gray, mine.Find("Image").GetComponent<Image>().color);
                mine.GetComponent<Button>().interactable = true;
                World.Frames(1);
                // Making it interactable again restores the label's earlier colour.
                Assert.Equal(colour, label.color);
            }
            finally
            {
                Ui.DeleteSave(save);
            }
        }

        [Fact]
        public void ToggleButtonsPulseRectsAndRightClickClose()
        {
            World.PrefabEditor();
            var toggle = Widget("Toggle", Canvas, go =>
            {
                go.AddComponent<Button>();
                var m = go.AddComponent<ButtonManager>();
                m.ClickedColour = Color.green;
                m.NotClickedColour = Color.gray;
            });
            var manager = toggle.GetComponent<ButtonManager>();
            // A click sets Clicked and turns the normal colour to ClickedColour.
            toggle.GetComponent<Button>().onClick.Invoke();
            Assert.True(manager.Clicked);
            Assert.Equal(Color.green, toggle.GetComponent<Button>().colors.normalColor);
            manager.Deselect();
            // Deselect turns the highlighted colour to NotClickedColour.
            Assert.Equal(Color.gray, toggle.GetComponent<Button>().colors.highlightedColor);

            var pulse = Widget("Pulse", Canvas, go => { go.AddComponent<Button>(); var p = go.AddComponent<ButtonColourPulse>(); p.min = 1f; p.max = 2f; p.speed = 5f; });
            // At 12 frames and again 10 frames later the multiplier stays between min and max but
            // has changed, so the pulse is animating.
            UnityPlayer.Frames(12);
            var peak = pulse.GetComponent<Button>().colors.colorMultiplier;
            Assert.InRange(peak, 1f, 2f);
            UnityPlayer.Frames(10);
            Assert.InRange(pulse.GetComponent<Button>().colors.colorMultiplier, 1f, 2f);
            Assert.NotEqual(peak, pulse.GetComponent<Button>().colors.colorMultiplier);
            pulse.SetActive(false);
            // Disabling the pulse resets the multiplier to 1 at once.
            Assert.Equal(1f, pulse.GetComponent<Button>().colors.colorMultiplier);

            // A null parent leaves the rect outside the Canvas; its own RectTransform is wired as
            // rectSize.
            var rect = Widget("Rect", null, go => Host.Wiring.Set(go.AddComponent<SelectionRect>(), "rectSize", go.GetComponent<RectTransform>())).GetComponent<SelectionRect>();
            // Corners (4,3,1) and (1,3,2) span x 1 to 4 and z 1 to 2. The size counts blocks, 4 by
            // 2, and the position is the centre of the blocks' extent: ((1+5)/2, 3, (1+3)/2) = (3,
            // 3, 2).
            rect.SetPosition(new Coordinate(4, 3, 1), new Coordinate(1, 3, 2));
            Assert.Equal(new Vector3(3f, 3f, 2f), rect.transform.position);
            Assert.Equal(new Vector2(4, 2), rect.GetComponent<RectTransform>().sizeDelta);

            var popup = Widget("Popup", Canvas, go => go.AddComponent<DestroyGameObject>());
            // A right click while the mouse is not over the popup leaves it in place.
            UnityPlayer.PressKey(KeyCode.Mouse1);
            UnityPlayer.Frames(2);
            Assert.False(popup == null);
            // After MouseOver, a right click destroys the popup.
            popup.GetComponent<DestroyGameObject>().MouseOver();
            UnityPlayer.PressKey(KeyCode.Mouse1);
            UnityPlayer.Frames(2);
            Assert.True(popup == null);
        }
    }
}
