// Stand-in for UnityEngine.ScriptableObject (Unity engine; not available here).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            UnityPlayer.Call(so, "Awake");
            UnityPlayer.Call(so, "OnEnable");
            return so;
        }
    }
}
