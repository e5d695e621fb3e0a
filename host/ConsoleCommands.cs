using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Keyboard and mouse of the console player: each line is one command, then one frame runs.
    /// click NAME | key KEYCODE | hold KEYCODE | release KEYCODE | point X Y | text NAME TEXT | frames N | quit
    /// </summary>
    public class ConsoleCommands
    {
        /// <summary>
        /// Returns false only for "quit", which ends the caller's loop; every other line returns
        /// true, even one that fails.
        /// </summary>
        public bool Run(string line)
        {
            try
            {
                return Handle(line);
            }
            catch (Exception e)
            {
                // as Unity's event system does, an exception thrown by what the command runs is logged and the game goes on
                Debug.LogException(e);
                // The frame this line owes still runs, so a failing command moves the game on as
                // far as a working one.
                Boot.Frame();
                return true;
            }
        }

        private bool Handle(string line)
        {
            // The line splits into at most three parts. The third part keeps the rest of the line
            // with its spaces, so "text NAME TEXT" can type several words.
            var parts = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            // A blank line does nothing and runs no frame.
            if (parts.Length == 0)
                return true;
            switch (parts[0])
            {
                case "quit":
                    return false;
                case "frames":
                    // "frames" runs its own N frames and returns before the single frame the other
                    // commands end with. A missing or non-numeric N throws, which Run logs.
                    Boot.Frames(int.Parse(parts[1]));
                    return true;
                case "key":
                    // Key names match KeyCode members ignoring case ("space" works). An unknown
                    // name throws and is logged by Run.
                    UnityPlayer.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), parts[1], true));
                    break;
                case "hold":
                case "release":
                    // the key or button stays down from the next frame until released (a drag: hold, point, release)
                    UnityPlayer.HoldKey((KeyCode)Enum.Parse(typeof(KeyCode), parts[1], true), parts[0] == "hold");
                    break;
                case "point":
                    // the mouse moves to that screen position (pixels from the bottom left)
                    Input.mousePosition = new Vector3(float.Parse(parts[1]), float.Parse(parts[2]), 0f);
                    break;
                case "scroll":
                    // the mouse wheel turns that many notches (forward is positive)
                    UnityPlayer.Scroll(float.Parse(parts[1]));
                    break;
                case "click":
                    // The name is the trimmed line after "click " (six characters). It can
                    // therefore hold spaces, which the three-way split would cut.
                    Click(parts.Length > 1 ? line.Trim().Substring(6) : "");
                    break;
                case "text":
                    var field = Find<InputField>(parts[1]);
                    if (field != null)
                    {
                        field.ActivateInputField();
                        // A text line with no words leaves the field empty.
                        field.text = parts.Length > 2 ? parts[2] : "";
                        // The line is typed and ended with Enter.
                        field.DeactivateInputField();
                        field.onEndEdit.Invoke(field.text);
                    }
                    break;
                case "set":
                    Set(parts[1], parts.Length > 2 ? parts[2] : "");
                    break;
                default:
                    // An unknown command runs no frame.
                    Console.WriteLine("unknown command: " + parts[0]);
                    return true;
            }
            Boot.Frame();
            return true;
        }

        /// <summary>
        /// Clicks the Button of that name, else the tick box, else the object named so or showing that text that takes the
        /// pointer itself (a clickable entry, an alert), else the Button showing that text. Where several share the name,
        /// "Row/Control" clicks the one in the row named so or showing that text.
        /// </summary>
        public static bool Click(string name)
        {
            // Only the last slash splits: "A/B/C" looks for C in a row named "A/B".
            var slash = name.LastIndexOf('/');
            var targets = Targets(name.Substring(slash + 1)).ToList();
            // Without a slash, the first target in Targets' order wins. With a slash, the first
            // that InRow places in the named row wins.
            var target = targets.FirstOrDefault(t => slash < 0 || InRow(t, name.Substring(0, slash), targets));
            if (target == null || name.Length == 0) // a bare click names nothing (an unlabelled button shows "")
            {
                Console.WriteLine("nothing to click named " + name);
                return false;
            }
            Press(target, name);
            return true;
        }

        // What a click of that name reaches, in the order it tries them.
        private static IEnumerable<GameObject> Targets(string name)
        {
            // Buttons that are not interactable are still found by their name, so Press can report
            // them as disabled instead of "nothing to click".
            foreach (var button in UnityEngine.Object.FindObjectsOfType<Button>())
                if (button.gameObject.name == name && button.gameObject.activeInHierarchy)
                    yield return button.gameObject;
            // a tick box: the Toggle, or the box it sits in, of that name
            foreach (var toggle in UnityEngine.Object.FindObjectsOfType<Toggle>())
                if ((toggle.gameObject.name == name || toggle.transform.parent?.name == name) && toggle.gameObject.activeInHierarchy && toggle.interactable)
                    yield return toggle.gameObject;
            // a clickable entry (EventTrigger) or an object with its own pointer handler (an alert)
            foreach (var taker in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
                if ((taker is EventTrigger || taker is IPointerDownHandler) && (taker.gameObject.name == name || taker.GetComponentsInChildren<Text>().Any(t => t.text == name)))
                    yield return taker.gameObject;
            // a button whose label shows that text (the context menu's buttons share one name)
            foreach (var button in UnityEngine.Object.FindObjectsOfType<Button>())
                if (button.gameObject.activeInHierarchy && button.interactable && button.GetComponentsInChildren<Text>().Any(t => t.text == name))
                    yield return button.gameObject;
        }

        // Whether the control is in that row: it or a parent below the first that holds another such control (not one
        // holding it, as a tick box's box) is named so or shows that text.
        private static bool InRow(GameObject control, string row, List<GameObject> controls)
        {
            // The control itself and any listed control holding it are left out. Otherwise the
            // tick box's own box would end the climb at its first step.
            var others = controls.Where(c => !Holds(c, control)).ToList();
            for (var t = control.transform; t != null; t = t.parent)
            {
                // A parent that also holds another matching control is shared, so its name cannot
                // tell the controls apart, and the search fails there.
                if (others.Any(c => Holds(t.gameObject, c)))
                    return false;
                if (t.name == row || t.GetComponentsInChildren<Text>().Any(text => text.text == row))
                    return true;
            }
            return false;
        }

        private static bool Holds(GameObject outer, GameObject inner)
        {
            // An object counts as holding itself.
            return outer.GetComponentsInChildren<Transform>().Contains(inner.transform);
        }

        // A click runs a Button's onClick, whatever else sits on it, or turns a tick box; else the pointer goes down on what takes it, then clicks.
        private static void Press(GameObject target, string name)
        {
            var button = target.GetComponent<Button>();
            var toggle = target.GetComponent<Toggle>();
            if (button != null)
            {
                // as in Unity, a click on a button that is not interactable does nothing
                if (button.interactable && button.enabled) button.onClick.Invoke();
                else Console.WriteLine(name + " is disabled");
            }
            else if (toggle != null)
            {
                // Setting isOn raises the Toggle's onValueChanged, as a real click does.
                toggle.isOn = !toggle.isOn;
            }
            else
            {
                var pointer = new PointerEventData(EventSystem.current);
                // Each pointer-down handler on the target runs before any EventTrigger's click.
                foreach (var handler in target.GetComponents<IPointerDownHandler>()) handler.OnPointerDown(pointer);
                foreach (var trigger in target.GetComponents<EventTrigger>()) trigger.OnPointerClick(pointer);
            }
        }

        /// <summary>Sets the slider of that name to a number, or the dropdown to the option showing that text (or of that index).</summary>
        public static bool Set(string name, string value)
        {
            foreach (var slider in UnityEngine.Object.FindObjectsOfType<Slider>())
                if (slider.gameObject.name == name && slider.gameObject.activeInHierarchy)
                {
                    // The invariant culture makes "0.5" parse the same on any locale. Unity clamps
                    // the value to the slider's range.
                    slider.value = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                }
            foreach (var dropdown in UnityEngine.Object.FindObjectsOfType<Dropdown>())
                if (dropdown.gameObject.name == name && dropdown.gameObject.activeInHierarchy)
                {
                    // A text match wins over an index: an option shown as "2" is picked by its
                    // text before the option at index 2.
                    var index = dropdown.options.FindIndex(o => o.text == value);
                    if (index < 0 && (!int.TryParse(value, out index) || index < 0 || index >= dropdown.options.Count))
                    {
                        Console.WriteLine("no option " + value + " in " + name);
                        return false;
                    }
                    // Setting value raises the dropdown's onValueChanged.
                    dropdown.value = index;
                    return true;
                }
            Console.WriteLine("no slider or dropdown named " + name);
            return false;
        }

        /// <summary>
        /// Returns the first object of that name that FindObjectsOfType lists. Logs and returns
        /// null when there is none.
        /// </summary>
        private static T Find<T>(string name) where T : Component
        {
            foreach (var candidate in UnityEngine.Object.FindObjectsOfType<T>())
                if (candidate.gameObject.name == name)
                    return candidate;
            Console.WriteLine("no " + typeof(T).Name + " named " + name);
            return null;
        }
    }
}
