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
            var go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<RectTransform>();
            if (parent != null) go.transform.SetParent(parent, false);
            build(go);
            go.SetActive(true);
            return go;
        }

        static Transform Canvas
        {
            get { return GameObject.Find("Canvas").transform; }
        }

        [Fact]
        public void P7_PowerIndicatorShowsWarningMarkerWhileUnpowered()
        {
            World.PrefabEditor();
            var lamp = new GameObject("Lamp");
            lamp.transform.position = new Vector3(2, 10, 2);
            var indicator = Widget("PowerIndicator", lamp.transform, go => Host.Wiring.Set(go.AddComponent<PowerIndicator>(), "imagePrefab", Host.UiPrefabs.Marker));
            UnityPlayer.Frame();
            var marker = Canvas.GetChild(0);
            Assert.StartsWith("Not receiving energy", marker.GetComponent<TooltipTrigger>().ToolTipText);
            Assert.Equal(Camera.main.WorldToScreenPoint(lamp.transform.position + HelperMethods.HalfVector3), marker.position);

            indicator.SetActive(false);
            UnityPlayer.Frame();
            Assert.True(marker == null);
        }

        /// <summary>The pointer entering or leaving: the trigger's entries of that kind (the game's own listeners) run.</summary>
        static void Pointer(EventTrigger trigger, EventTriggerType kind)
        {
            foreach (var entry in trigger.triggers.Where(e => e.eventID == kind)) entry.callback.Invoke(new PointerEventData(EventSystem.current));
        }

        [Fact]
        public void P8_TooltipOpensAfterDelayAndClosesOnExit()
        {
            World.PrefabEditor();
            TooltipTrigger tip = null;
            var button = Widget("CraftButton", Canvas, go => { go.AddComponent<Button>(); tip = go.AddComponent<TooltipTrigger>(); tip.ToolTipText = "Craft a bed\\nNeeds wood"; });
            UnityPlayer.Frame();
            var trigger = button.GetComponent<EventTrigger>();
            Pointer(trigger, EventTriggerType.PointerEnter);
            UnityPlayer.Frames(20); // 0.4 s
            Assert.False(tip.Activated);
            UnityPlayer.Frames(6);
            Assert.True(tip.Activated);
            var shown = Object.FindObjectsOfType<Text>().Where(t => t.text == "Craft a bed\nNeeds wood").ToArray();
            Assert.Single(shown);

            Pointer(trigger, EventTriggerType.PointerExit);
            UnityPlayer.Frames(2);
            Assert.False(tip.Activated);
            Assert.True(shown[0] == null);

            tip.ToolTipText = "";
            Pointer(trigger, EventTriggerType.PointerEnter);
            UnityPlayer.Frames(30);
            Assert.False(tip.Activated);
        }

        [Fact]
        public void P8_DisabledButtonExplainsItselfOnHover()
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
            launcher.PointerOver();
            Assert.False(tip.Activated);
            button.interactable = false;
            launcher.PointerOver();
            Assert.True(tip.Activated);
            launcher.PointerExit();
            UnityPlayer.Frames(2);
            Assert.False(tip.Activated);
        }

        [Fact]
        public void P9_TutorialChecksOffObjectivesThenShowsExit()
        {
            World.PrefabEditor();
            foreach (var name in new[] { "ExitPanel", "ModeText", "SpeedControls" })
                Widget(name, Canvas, go => { }).SetActive(name != "ExitPanel");
            var check = Host.Prefabs.Prefab("ObjectiveCheck");
            check.AddComponent<RectTransform>();
            Host.Make.Text(check, "Label");
            Host.Make.Child(check, "Toggle").AddComponent<Toggle>();
            UnityPlayer.RegisterResource("ObjectiveCheck", check);
            check.SetActive(true);
            var panel = Widget("Objectives", Canvas, go => Host.Make.Child(go, "Main"));
            var first = Widget("Step1", Canvas, go => { });
            var second = Widget("Step2", Canvas, go => { });
            var sequence = Widget("TutorialSequence", Canvas, go =>
            {
                var steps = new[] { new TutorialSequence.Step { panel = first, objective = TutorialObjective.MoveKin },
                    new TutorialSequence.Step { panel = second, objective = TutorialObjective.LaunchProfile } };
                Host.Wiring.Set(go.AddComponent<TutorialSequence>(), "steps", steps);
            });
            sequence.SetActive(false);
            ObjectiveDefinitions.ResetObjectives();
            var tutorial = Widget("Tutorial", null, go =>
            {
                new GameObject("Bed").transform.SetParent(go.transform);
                var t = go.AddComponent<TutorialDescriptor>();
                Host.Wiring.Set(t, "tutorialSequence", sequence);
                Host.Wiring.Set(t, "objectives", new[] { TutorialObjective.MoveKin, TutorialObjective.LaunchProfile });
                Host.Wiring.Set(t, "objectiveCheckPrefab", check);
                Host.Wiring.Set(t, "objectivesPanel", panel);
            });
            UnityPlayer.Frames(2);
            Assert.Equal(new[] { "Order a Kin to Move", "Open a Kin Profile" }, Ui.Texts(panel.transform));
            Assert.True(first.activeSelf && !second.activeSelf);
            Assert.True(tutorial.transform.GetChild(0).position.y > 0);

            ObjectiveDefinitions.KinMoved = true;
            UnityPlayer.Frames(30);
            Assert.Equal(new[] { true, false }, panel.GetComponentsInChildren<Toggle>().Select(t => t.isOn));
            Assert.True(second.activeSelf && !first.activeSelf);

            Widget("KinInfoCard(Clone)", Canvas, go => { });
            UnityPlayer.Frames(30);
            Assert.True(World.Go("Canvas", "ExitPanel").activeSelf);
            Assert.False(World.Go("Canvas", "TaskBar").activeSelf);
            Assert.Equal(0f, Time.timeScale);
        }

        [Fact]
        public void P10_FirstUseDialogsShowOnlyTheFirstTime()
        {
            World.PrefabEditor();
            foreach (var name in new[] { "BuildingTaskbar", "DesignTaskbar" })
            {
                var taskbar = World.Go("Canvas", name);
                var dialog = Wiring.Get<GameObject>(taskbar.GetComponent(Host.Make.T(name)), "firstUseDialog");
                dialog.SetActive(false);
                taskbar.SetActive(true);
                Assert.True(dialog.activeSelf, name);
                Assert.Equal(1, PlayerPrefs.GetInt(name == "BuildingTaskbar" ? "BuildFirstTime" : "DesignFirstTime"));
                dialog.SetActive(false);
                taskbar.SetActive(false);
                taskbar.SetActive(true);
                Assert.False(dialog.activeSelf, name);
                taskbar.SetActive(false);
            }
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void P11_TextAndImageGreyOutWhenTheirControlIsDisabled()
        {
            World.Empty();
            Text label = null;
            Image icon = null;
            var button = Widget("Button", null, go =>
            {
                go.AddComponent<Button>();
                label = Widget("Text", go.transform, t => { t.AddComponent<Text>().color = Color.white; t.AddComponent(Host.Make.T("TextInteractable")); }).GetComponent<Text>();
                icon = Widget("Icon", go.transform, i => { i.AddComponent<Image>().color = Color.red; i.AddComponent<ImageInteractableToggler>(); }).GetComponent<Image>();
            }).GetComponent<Button>();
            UnityPlayer.Frame();
            Assert.Equal(Color.white, label.color);
            Assert.Equal(Color.red, icon.color);
            button.interactable = false;
            UnityPlayer.Frame();
            Assert.Equal(Color.gray, label.color);
            Assert.Equal(Color.gray, icon.color);
            button.interactable = true;
            UnityPlayer.Frame();
            Assert.Equal(Color.white, label.color);
            Assert.Equal(Color.red, icon.color);
        }

        [Fact]
        public void P11_ToggleButtonsPulseRectsAndRightClickClose()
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
            toggle.GetComponent<Button>().onClick.Invoke();
            Assert.True(manager.Clicked);
            Assert.Equal(Color.green, toggle.GetComponent<Button>().colors.normalColor);
            manager.Deselect();
            Assert.Equal(Color.gray, toggle.GetComponent<Button>().colors.highlightedColor);

            var pulse = Widget("Pulse", Canvas, go => { go.AddComponent<Button>(); var p = go.AddComponent<ButtonColourPulse>(); p.min = 1f; p.max = 2f; p.speed = 5f; });
            UnityPlayer.Frames(12);
            var peak = pulse.GetComponent<Button>().colors.colorMultiplier;
            Assert.InRange(peak, 1f, 2f);
            UnityPlayer.Frames(10);
            Assert.InRange(pulse.GetComponent<Button>().colors.colorMultiplier, 1f, 2f);
            Assert.NotEqual(peak, pulse.GetComponent<Button>().colors.colorMultiplier);
            pulse.SetActive(false);
            Assert.Equal(1f, pulse.GetComponent<Button>().colors.colorMultiplier);

            var rect = Widget("Rect", null, go => Host.Wiring.Set(go.AddComponent<SelectionRect>(), "rectSize", go.GetComponent<RectTransform>())).GetComponent<SelectionRect>();
            rect.SetPosition(new Coordinate(4, 3, 1), new Coordinate(1, 3, 2));
            Assert.Equal(new Vector3(3f, 3f, 2f), rect.transform.position);
            Assert.Equal(new Vector2(4, 2), rect.GetComponent<RectTransform>().sizeDelta);

            var popup = Widget("Popup", Canvas, go => go.AddComponent<DestroyGameObject>());
            UnityPlayer.PressKey(KeyCode.Mouse1);
            UnityPlayer.Frames(2);
            Assert.False(popup == null);
            popup.GetComponent<DestroyGameObject>().MouseOver();
            UnityPlayer.PressKey(KeyCode.Mouse1);
            UnityPlayer.Frames(2);
            Assert.True(popup == null);
        }
    }
}
