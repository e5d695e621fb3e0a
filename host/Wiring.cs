/*
 * Fills the serialized fields of components by reflection, leaving them as Unity's serializer
 * would. Set and Get reach a named field on a type or any of its bases. Fill and FillPrefabs
 * collect components and pass each game MonoBehaviour to FillObject, which asks Default for a
 * value for every serialized field that is still empty. Default gives strings, arrays, lists and
 * serializable classes empty values and sends Unity object types to Find, which reuses the shared
 * object of the type, takes a matching component from the list, or makes a blank one under holder.
 * Shared and holder are static: Fill must set holder before any placeholder is made, and
 * FillPrefabs swaps holder for its run, restores it afterwards and leaves Shared empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host
{
    /// <summary>Fills serialized fields as the Unity editor does when a scene or prefab is saved.</summary>
    public static class Wiring
    {
        /// <summary>
        /// DeclaredOnly because FillObject climbs the base types itself; without it, inherited
        /// public and protected fields would be visited again at each level.
        /// </summary>
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>The scene's (or the game's) one object of a type: components, ScriptableObject assets, placeholders.</summary>
        public static readonly Dictionary<Type, UnityEngine.Object> Shared = new Dictionary<Type, UnityEngine.Object>();

        /// <summary>
        /// Parent of the placeholder GameObjects that Default and Find make; it stays null until
        /// Fill or FillPrefabs sets it.
        /// </summary>
        static GameObject holder;

        public static void Set(object target, string field, object value)
        {
            var type = target.GetType();
            FieldInfo info = null;
            // Climbs from the runtime type through its bases, since GetField on a derived type
            // does not return a base class's private fields.
            while (info == null && type != null)
            {
                info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                type = type.BaseType;
            }
            // A name that no type in the chain declares leaves info null, so the call throws
            // rather than being ignored.
            info.SetValue(target, value);
        }

        public static T Get<T>(object target, string field)
        {
            var type = target.GetType();
            FieldInfo info = null;
            while (info == null && type != null)
            {
                info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                type = type.BaseType;
            }
            // For a value-type field the cast unboxes, so T must be exactly the field's type.
            return (T)info.GetValue(target);
        }

        /// <summary>
        /// Every serialized field of the game's components under the roots that the scene left empty gets the scene's
        /// object of that type, else a blank placeholder (kept under an inactive "Placeholders" root); serializable
        /// classes and strings get a default value and arrays/lists an empty one, as Unity's serializer does.
        /// </summary>
        public static void Fill(IEnumerable<GameObject> roots)
        {
            // Inactive, so the placeholders parented under it stay inactive and their behaviours
            // never run.
            holder = new GameObject("Placeholders");
            holder.SetActive(false);
            var components = roots.SelectMany(r => r.GetComponentsInChildren<Component>(true)).ToList();
            // The first component of each type becomes the shared one unless Shared already holds
            // one; Transforms are left out because every object has one.
            foreach (var c in components)
                if (!Shared.ContainsKey(c.GetType()) && !(c is Transform))
                    Shared[c.GetType()] = c;
            // Only behaviours from outside Unity's own assembly are filled; built-in components
            // such as Image keep their fields as they are.
            foreach (var c in components.Where(c => c is MonoBehaviour && c.GetType().Assembly != typeof(GameObject).Assembly))
                FillObject(c, components);
        }

        /// <summary>
        /// The same for prefabs: a prefab refers to itself and to assets only, its placeholders are kept under an asset.
        /// </summary>
        public static void FillPrefabs(IEnumerable<GameObject> prefabs, GameObject assetHolder, Dictionary<Type, UnityEngine.Object> assets)
        {
            var sceneHolder = holder;
            holder = assetHolder;
            foreach (var prefab in prefabs)
            {
                // Reset for each prefab, so an object that Find records while filling one prefab
                // is never handed to the next.
                Shared.Clear();
                foreach (var pair in assets) Shared[pair.Key] = pair.Value;
                var components = prefab.GetComponentsInChildren<Component>(true).ToList();
                foreach (var c in components.Where(c => c is MonoBehaviour && c.GetType().Assembly != typeof(GameObject).Assembly))
                    FillObject(c, components);
            }
            Shared.Clear();
            holder = sceneHolder;
        }

        public static void FillObject(object target, List<Component> scene)
        {
            // Stops at Unity's assembly, so fields inherited from MonoBehaviour and its bases are
            // never touched.
            for (var t = target.GetType(); t != null && t.Assembly != typeof(GameObject).Assembly && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsInitOnly || f.IsLiteral) continue;
                    // Unity's rule: a public field is serialized unless marked NonSerialized, a
                    // non-public one only with SerializeField.
                    var serialized = f.IsPublic ? !f.IsNotSerialized : f.GetCustomAttributes(typeof(SerializeField), true).Any();
                    if (!serialized) continue;
                    var value = f.GetValue(target);
                    // Unity objects are compared through their own equality, so a destroyed object
                    // counts as empty; any other non-null value is kept.
                    if (value is UnityEngine.Object ? (UnityEngine.Object)value != null : value != null) continue;
                    var fill = Default(f.FieldType, f.Name, scene);
                    if (fill != null) f.SetValue(target, fill);
                }
            }
        }

        static object Default(Type type, string name, List<Component> scene)
        {
            if (type == typeof(string)) return "";
            if (typeof(Assets.Code.Commands.Actions.BaseAction).IsAssignableFrom(type)) return null; // an action under way: none until the game starts one
            // For example, an int[] field gets new int[0].
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
            if (type == typeof(GameObject))
            {
                var go = new GameObject(name);
                go.transform.SetParent(holder.transform, false);
                return go;
            }
            if (typeof(UnityEngine.Object).IsAssignableFrom(type)) return Find(type, name, scene);
            if (type.IsClass && !type.IsAbstract && type.IsDefined(typeof(SerializableAttribute), false) && type.GetConstructor(Type.EmptyTypes) != null
                && !typeof(Delegate).IsAssignableFrom(type) && !typeof(IEnumerable).IsAssignableFrom(type))
                return Activator.CreateInstance(type);
            return null;
        }

        /// <summary>The scene's object of a type, or a blank one made once and shared.</summary>
        public static UnityEngine.Object Find(Type type, string name, List<Component> scene)
        {
            UnityEngine.Object found = null;
            // Game types, cameras, lights and ScriptableObjects get one object per type; any other
            // UnityEngine type, such as Transform, gets a fresh placeholder for each field.
            var sceneWide = !(type.Namespace ?? "").StartsWith("UnityEngine") || type == typeof(Camera) || type == typeof(Light) || typeof(ScriptableObject).IsAssignableFrom(type);
            if (sceneWide && Shared.TryGetValue(type, out found) && found != null) return found;
            if (sceneWide && scene != null) found = scene.FirstOrDefault(c => type.IsInstanceOfType(c) && c != null);
            if (found == null)
            {
                if (typeof(Component).IsAssignableFrom(type))
                {
                    // AddComponent cannot add these types, so such a field stays null.
                    if (type.IsAbstract || type.IsInterface || type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour)) return null;
                    var go = new GameObject(name);
                    go.transform.SetParent(holder.transform, false);
                    // A Transform cannot be added, so the new object's own Transform is used.
                    found = type == typeof(Transform) ? (UnityEngine.Object)go.transform : go.AddComponent(type);
                }
                else if (typeof(ScriptableObject).IsAssignableFrom(type))
                {
                    found = (UnityEngine.Object)typeof(ScriptableObject).GetMethod("CreateInstance", Type.EmptyTypes).MakeGenericMethod(type).Invoke(null, null);
                }
                else if (!type.IsAbstract && type != typeof(UnityEngine.Object))
                {
                    // For example, a Material field named glass loads "host/Material/glass" from
                    // Resources, which gives null if no such asset exists; this returns early, so
                    // the result is never put into Shared.
                    found = (UnityEngine.Object)typeof(Resources).GetMethod("Load", new[] { typeof(string) }).MakeGenericMethod(type).Invoke(null, new object[] { "host/" + type.Name + "/" + name });
                    return found;
                }
            }
            // Recorded so that every later field of this type gets the same object.
            if (sceneWide && found != null) Shared[type] = found;
            return found;
        }
    }
}
