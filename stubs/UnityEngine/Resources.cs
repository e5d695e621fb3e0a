// Stand-in for UnityEngine.Resources (Unity engine; not available here): returns what the host registered under a path, else a blank placeholder of the asked type.
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            Object asset;
            if (UnityPlayer.RegisteredResources.TryGetValue(path, out asset) && asset is T)
                return (T)asset;
            // A missing asset, or one registered at the path under another type, gives a
            // placeholder cached under the type name and path, so repeat loads share it; Unity
            // returns null for both.
            var key = typeof(T).Name + ":" + path;
            if (!UnityPlayer.RegisteredResources.TryGetValue(key, out asset))
            {
                asset = Placeholder(typeof(T), path);
                UnityPlayer.RegisterResource(key, asset);
            }
            return (T)asset;
        }

        static Object Placeholder(Type type, string path)
        {
            if (type == typeof(GameObject) || type == typeof(Object)) return new GameObject(path.Substring(path.LastIndexOf('/') + 1));
            Object o;
            try
            {
                o = (Object)Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                o = (Object)RuntimeHelpers.GetUninitializedObject(type);
            }
            o.name = path.Substring(path.LastIndexOf('/') + 1);
            return o;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var roots = UnityPlayer.SceneObjects.Concat(UnityPlayer.RegisteredResources.Values.OfType<GameObject>()).Where(g => !g.destroyed);
            var found = roots.SelectMany(g => g.components.Cast<Object>().Concat(new Object[] { g }))
                .Concat(UnityPlayer.RegisteredResources.Values.Where(o => !(o is GameObject)));
            return found.OfType<T>().Where(o => !o.destroyed).Distinct().ToArray();
        }
    }
}
