// Stand-in for UnityEngine.GameObject (Unity engine; not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformComponent;
        internal bool active = true;
        internal bool isAsset;
        internal SceneManagement.Scene scene;
        private string tagName = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            scene = SceneManagement.SceneManager.CreationScene;
            UnityPlayer.SceneObjects.Add(this);
            if (withTransform) AddComponent(typeof(Transform));
        }

        public Transform transform { get { return transformComponent; } }

        public GameObject gameObject { get { return this; } }

        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy
        {
            get
            {
                if (!active) return false;
                var p = transformComponent == null ? null : transformComponent.parentTransform;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public string tag
        {
            get { return tagName; }
            // Any string is taken here; Unity throws when the tag is not defined in the project's
            // tag list.
            set { tagName = value; }
        }

        /// <summary>
        /// Any number is kept here; Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }

        public bool isStatic { get; set; }

        /// <summary>
        /// An undefined tag just gives false here; Unity logs an error for it.
        /// </summary>
        public bool CompareTag(string tag) { return tagName == tag; }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            UnityPlayer.ActiveChanged(this, was);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) && transformComponent != null) return transformComponent;
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            InitSerialized(c, 0);
            if (type == typeof(RectTransform) && transformComponent != null && !(transformComponent is RectTransform))
            {
                ReplaceTransform((RectTransform)c);
                return c;
            }
            AttachComponent(c);
            UnityPlayer.ComponentAdded(c);
            return c;
        }

        // Unity's serializer gives a new component's serialized fields that are still null an empty value
        // (strings, arrays, lists and [Serializable] classes; references to Unity objects stay null).
        static void InitSerialized(object o, int depth)
        {
            for (var t = o.GetType(); t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.GetValue(o) != null || (f.IsPublic ? f.IsNotSerialized : !f.IsDefined(typeof(SerializeField), true))) continue;
                    var ft = f.FieldType;
                    if (ft == typeof(string)) f.SetValue(o, "");
                    else if (ft.IsArray && ft.GetArrayRank() == 1) f.SetValue(o, Array.CreateInstance(ft.GetElementType(), 0));
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(o, Activator.CreateInstance(ft));
                    else if (depth < 3 && ft.IsClass && !ft.IsAbstract && !typeof(Object).IsAssignableFrom(ft) && !typeof(Delegate).IsAssignableFrom(ft) && ft.Assembly != typeof(object).Assembly
                        && ft.IsDefined(typeof(SerializableAttribute), false) && ft.GetConstructor(Type.EmptyTypes) != null)
                    {
                        var v = Activator.CreateInstance(ft);
                        InitSerialized(v, depth + 1);
                        f.SetValue(o, v);
                    }
                }
        }

        internal void AttachComponent(Component c)
        {
            c.owner = this;
            if (c is Transform && transformComponent == null) transformComponent = (Transform)c;
            components.Add(c);
        }

        // A RectTransform takes the place of the Transform, as in Unity.
        void ReplaceTransform(RectTransform rt)
        {
            var old = transformComponent;
            rt.owner = this;
            rt.localPos = old.localPos;
            rt.localRot = old.localRot;
            rt.localScl = old.localScl;
            rt.parentTransform = old.parentTransform;
            if (old.parentTransform != null) old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = rt;
            foreach (var child in old.children)
            {
                child.parentTransform = rt;
                rt.children.Add(child);
            }
            components[components.IndexOf(old)] = rt;
            transformComponent = rt;
            old.destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T) return (T)(object)c;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            return components.FirstOrDefault(type.IsInstanceOfType);
        }

        public T[] GetComponents<T>()
        {
            return components.OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public Component GetComponentInChildren(Type type)
        {
            return GetComponentsInChildren<Component>(false).FirstOrDefault(type.IsInstanceOfType);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(this, true, includeInactive, result);
            return result.ToArray();
        }

        // The object asked is always searched; its children only when active, unless inactive ones are asked for.
        static void Collect<T>(GameObject go, bool asked, bool includeInactive, List<T> result)
        {
            if (!asked && !includeInactive && !go.activeInHierarchy) return;
            result.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children.ToArray()) Collect(child.gameObject, false, includeInactive, result);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parentTransform)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var g in child.gameObject.SelfAndDescendants()) yield return g;
        }

        // ---- find ----

        public static GameObject Find(string name)
        {
            // A name with '/' is compared whole here; Unity reads it as a path through the
            // hierarchy.
            return Live().FirstOrDefault(go => go.name == name && go.activeInHierarchy);
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            // An undefined tag gives an empty array here; Unity throws for it.
            return Live().Where(go => go.tagName == tag && go.activeInHierarchy).ToArray();
        }

        static IEnumerable<GameObject> Live()
        {
            return UnityPlayer.SceneObjects.ToArray().Where(go => !go.destroyed);
        }
    }
}
