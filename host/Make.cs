using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// What the Unity editor does when a scene or prefab is made: GameObjects with the game's components, found by
    /// class name so the scenes read like the editor's hierarchy.
    /// </summary>
    public class Make
    {
        static readonly Assembly Game = typeof(SplashController).Assembly;
        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();

        /// <summary>The roots of the scene being built, inactive until Activate.</summary>
        public readonly List<GameObject> Roots = new List<GameObject>();

        /// <summary>Roots the scene keeps inactive (woken when the game activates them).</summary>
        public readonly HashSet<GameObject> Inactive = new HashSet<GameObject>();

        public static Type T(string name)
        {
            Type type;
            if (!Types.TryGetValue(name, out type))
            {
                var assemblies = new[] { Game, typeof(GameObject).Assembly };
                type = assemblies.SelectMany(a => a.GetTypes()).Where(t => t.Name == name).OrderByDescending(t => typeof(UnityEngine.Object).IsAssignableFrom(t)).FirstOrDefault();
                Types[name] = type;
                if (type == null) Debug.LogWarning("host: no class " + name);
            }
            return type;
        }

        /// <summary>A scene root, inactive until the scene is wired.</summary>
        public GameObject Root(string name, params string[] components)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            Roots.Add(go);
            Add(go, components);
            return go;
        }

        public static GameObject Child(GameObject parent, string name, params string[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            if (parent.transform is RectTransform) go.AddComponent<RectTransform>();
            Add(go, components);
            return go;
        }

        public static GameObject Hidden(GameObject parent, string name, params string[] components)
        {
            var go = Child(parent, name);
            go.SetActive(false);
            Add(go, components);
            return go;
        }

        public static void Add(GameObject go, params string[] components)
        {
            foreach (var c in components)
            {
                var type = T(c);
                if (type != null && go.GetComponent(type) == null) go.AddComponent(type);
            }
        }

        public static Component Get(GameObject go, string type)
        {
            return go.GetComponent(T(type));
        }

        /// <summary>Calls a game method by name, as a UnityEvent set in the editor does.</summary>
        public static object Call(object target, string method, params object[] args)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
                if (m != null) return m.Invoke(target, args);
            }
            throw new MissingMethodException(target.GetType().Name, method);
        }

        // ---- UI ----

        public static Text Text(GameObject parent, string name, string text = "")
        {
            var t = Child(parent, name).AddComponent<Text>();
            t.text = text;
            return t;
        }

        public static Button Button(GameObject parent, string name, Action onClick = null)
        {
            var go = Child(parent, name);
            go.AddComponent<Image>();
            var button = go.AddComponent<Button>();
            Text(go, "Text", name);
            if (onClick != null) button.onClick.AddListener(() => onClick());
            return button;
        }

        public static Slider Slider(GameObject parent, string name)
        {
            var go = Child(parent, name);
            Text(Child(go, "Background"), "Text");
            Text(go, "ProgressText");
            return go.AddComponent<Slider>();
        }

        public static Toggle Toggle(GameObject parent, string name, bool on = false)
        {
            var toggle = Child(parent, name).AddComponent<Toggle>();
            toggle.isOn = on;
            return toggle;
        }

        /// <summary>Tick boxes of those names in one ToggleGroup on the parent (one box on at a time), the box at index on ticked.</summary>
        public static Toggle[] Toggles(GameObject parent, int on, params string[] names)
        {
            var group = parent.AddComponent<ToggleGroup>();
            var toggles = names.Select((n, i) => Toggle(parent, n, i == on)).ToArray();
            foreach (var toggle in toggles) toggle.group = group;
            return toggles;
        }

        /// <summary>An input field with its "Text" and "Placeholder" children, as Unity's UI menu makes it.</summary>
        public static InputField Input(GameObject parent, string name)
        {
            var go = Child(parent, name);
            var field = go.AddComponent<InputField>();
            Text(go, "Placeholder");
            var text = Text(go, "Text");
            field.textComponent = text;
            return field;
        }

        /// <summary>The roots wired by Wiring.Fill, then made active so that Awake/OnEnable run with references filled.</summary>
        public void Activate(params GameObject[] last)
        {
            Wiring.Fill(Roots);
            foreach (var root in Roots.Except(last).Except(Inactive)) root.SetActive(true);
            foreach (var root in last) root.SetActive(true);
        }
    }
}
