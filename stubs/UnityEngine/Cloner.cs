// Stand-in for Object.Instantiate's copying (Unity engine; not available here): clones a GameObject tree with its components' field values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var go = original as GameObject;
            var component = original as Component;
            if (go == null && component == null)
            {
                var copy = original.ShallowCopy();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            if (go == null) go = component.gameObject;

            // Make the clone tree, then copy fields with references inside the tree pointing at the clones.
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clone = CloneTree(go, map);
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);

            clone.name = go.name + "(Clone)";
            var t = clone.transform;
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;

            foreach (var g in new List<GameObject>(clone.SelfAndDescendants()))
                foreach (var c in g.components.ToArray()) UnityPlayer.ComponentAdded(c);
            return component == null ? (Object)clone : (Object)map[component];
        }

        static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name, false);
            go.active = source.active;
            go.tag = source.tag;
            go.layer = source.layer;
            go.isStatic = source.isStatic;
            map[source] = go;
            foreach (var c in source.components)
            {
                if (c.destroyed) continue;
                var copy = Create(c.GetType());
                go.AttachComponent(copy);
                map[c] = copy;
            }
            var st = source.transform;
            var t = go.transform;
            t.localPos = st.localPos;
            t.localRot = st.localRot;
            t.localScl = st.localScl;
            foreach (var child in st.children)
            {
                var childClone = CloneTree(child.gameObject, map);
                childClone.transform.parentTransform = t;
                t.children.Add(childClone.transform);
            }
            return go;
        }

        static Component Create(Type type)
        {
            try
            {
                return (Component)Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return (Component)RuntimeHelpers.GetUninitializedObject(type);
            }
        }

        // The fields of the game's classes and of the other stand-ins; the engine's own bookkeeping stays as made.
        static FieldInfo[] Fields(Type type)
        {
            FieldInfo[] result;
            if (fieldCache.TryGetValue(type, out result)) return result;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                 && t != typeof(Transform) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    list.Add(f);
            return fieldCache[type] = list.ToArray();
        }

        static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            // Private fields without SerializeField and public ones marked NonSerialized are
            // copied here too; Unity's Instantiate copies only serialized fields, so in its clones
            // these keep their initializer values.
            foreach (var f in Fields(source.GetType()))
            {
                object value = f.GetValue(source);
                if (value is Events.UnityEventBase && f.GetValue(target) == null)
                    f.SetValue(target, Activator.CreateInstance(value.GetType(), true)); // a serialized event is never null
                if (value == null || IsFresh(value.GetType())) continue;
                f.SetValue(target, CopyValue(value, map));
            }
            var b = source as Behaviour;
            if (b != null) ((Behaviour)target).isEnabled = b.isEnabled;
        }

        // Values Unity does not serialize (dictionaries, sets, delegates, events) keep what the new object's constructor made.
        static bool IsFresh(Type type)
        {
            // Unity's Instantiate copies a UnityEvent's persistent listeners; here the clone's
            // event is never copied from the original.
            if (typeof(Delegate).IsAssignableFrom(type) || typeof(Events.UnityEventBase).IsAssignableFrom(type)) return true;
            if (type.IsArray || type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return false;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return false;
            return typeof(IEnumerable).IsAssignableFrom(type);
        }

        static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            var type = value.GetType();
            if (type.IsValueType || value is string) return value;
            object mapped;
            if (map.TryGetValue(value, out mapped)) return mapped;
            if (value is Object) return value;
            var array = value as Array;
            if (array != null)
            {
                var copy = (Array)array.Clone();
                map[value] = copy;
                for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            var list = value as IList;
            if (list != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (var item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System"))
            {
                var copy = RuntimeHelpers.GetUninitializedObject(type);
                map[value] = copy;
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(copy, CopyValue(f.GetValue(value), map));
                return copy;
            }
            // A field holding an object of a class without [Serializable] ends up sharing that
            // same object with the original; Unity does not serialize such fields, so its clone
            // keeps its own initial value.
            return value;
        }
    }
}
