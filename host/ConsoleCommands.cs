using System;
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
                Boot.Frame();
                return true;
            }
        }

        private bool Handle(string line)
        {
            var parts = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return true;
            switch (parts[0])
            {
                case "quit":
                    return false;
                case "frames":
                    Boot.Frames(int.Parse(parts[1]));
                    return true;
                case "key":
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
                    Click(line.Trim().Substring(6));
                    break;
                case "text":
                    var field = Find<InputField>(parts[1]);
                    if (field != null) field.text = parts.Length > 2 ? parts[2] : "";
                    // The line is typed and ended with Enter.
                    if (field != null) field.onEndEdit.Invoke(field.text);
                    break;
                case "set":
                    Set(parts[1], parts.Length > 2 ? parts[2] : "");
                    break;
                default:
                    Console.WriteLine("unknown command: " + parts[0]);
                    return true;
            }
            Boot.Frame();
            return true;
        }

        /// <summary>Clicks the Button of that name, else the tick box, else the clickable entry (EventTrigger) named so or showing that text, else the Button showing that text.</summary>
        public static bool Click(string name)
        {
            foreach (var button in UnityEngine.Object.FindObjectsOfType<Button>())
                if (button.gameObject.name == name && button.gameObject.activeInHierarchy)
                {
                    // as in Unity, a click on a button that is not interactable does nothing
                    if (button.interactable && button.enabled) button.onClick.Invoke();
                    else Console.WriteLine(name + " is disabled");
                    return true;
                }
            // a tick box: the Toggle, or the box it sits in, of that name
            foreach (var toggle in UnityEngine.Object.FindObjectsOfType<Toggle>())
                if ((toggle.gameObject.name == name || toggle.transform.parent?.name == name) && toggle.gameObject.activeInHierarchy && toggle.interactable)
                {
                    toggle.isOn = !toggle.isOn;
                    return true;
                }
            foreach (var trigger in UnityEngine.Object.FindObjectsOfType<EventTrigger>())
                if (trigger.gameObject.name == name || trigger.GetComponentsInChildren<Text>().Any(t => t.text == name))
                {
                    trigger.OnPointerClick(new PointerEventData(EventSystem.current));
                    return true;
                }
            // a button whose label shows that text (the context menu's buttons share one name)
            foreach (var button in UnityEngine.Object.FindObjectsOfType<Button>())
                if (button.gameObject.activeInHierarchy && button.interactable && button.GetComponentsInChildren<Text>().Any(t => t.text == name))
                {
                    button.onClick.Invoke();
                    return true;
                }
            Console.WriteLine("nothing to click named " + name);
            return false;
        }

        /// <summary>Sets the slider of that name to a number, or the dropdown to the option showing that text (or of that index).</summary>
        public static bool Set(string name, string value)
        {
            foreach (var slider in UnityEngine.Object.FindObjectsOfType<Slider>())
                if (slider.gameObject.name == name && slider.gameObject.activeInHierarchy)
                {
                    slider.value = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                }
            foreach (var dropdown in UnityEngine.Object.FindObjectsOfType<Dropdown>())
                if (dropdown.gameObject.name == name && dropdown.gameObject.activeInHierarchy)
                {
                    var index = dropdown.options.FindIndex(o => o.text == value);
                    if (index < 0 && !int.TryParse(value, out index))
                    {
                        Console.WriteLine("no option " + value + " in " + name);
                        return false;
                    }
                    dropdown.value = index;
                    return true;
                }
            Console.WriteLine("no slider or dropdown named " + name);
            return false;
        }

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
