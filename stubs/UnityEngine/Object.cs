// Stand-in for UnityEngine.Object (Unity engine; not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objectName;
        private int instanceId;
        static int lastInstanceId;

        public virtual string name
        {
            get { return objectName ?? ""; }
            set { objectName = value; }
        }

        // Unity's null rule: a destroyed object compares equal to null.
        static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return !IsNull(o); }

        public override bool Equals(object other)
        {
            var o = other as Object;
            if (ReferenceEquals(o, null) && other != null) return false;
            return this == o;
        }

        /// <summary>
        /// Hashes by reference, while Unity's Object hashes by its instance id.
        /// </summary>
        public override int GetHashCode() { return base.GetHashCode(); }

        public int GetInstanceID()
        {
            // Ids are handed out on first request, counting up from 1 in that order; Unity fixes
            // an object's id when the object is made.
            if (instanceId == 0) instanceId = ++lastInstanceId;
            return instanceId;
        }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, position, rotation);
        }

        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.instanceId = 0;
            return copy;
        }

        // ---- Destroy ----

        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            UnityPlayer.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            UnityPlayer.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go == null && target is Component) go = ((Component)target).gameObject;
            if (go == null) return;
            var root = go.transform.root.gameObject;
            foreach (var g in root.SelfAndDescendants()) g.scene = SceneManagement.SceneManager.DontDestroyScene;
        }

        // ---- Find ----

        public static T FindObjectOfType<T>() where T : Object
        {
            return (T)FindObjectOfType(typeof(T));
        }

        public static Object FindObjectOfType(Type type)
        {
            return FindAll(type).FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindAll(typeof(T)).Cast<T>().ToArray();
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return FindAll(type).ToArray();
        }

        static IEnumerable<Object> FindAll(Type type)
        {
            foreach (var go in UnityPlayer.SceneObjects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.components.ToArray())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }
    }
}
