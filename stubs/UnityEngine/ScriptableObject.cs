// Stand-in for UnityEngine.ScriptableObject (Unity engine; not available here). The assets made here stand for saved
// ones: as Unity loads an asset, its fields are filled first, then Awake and OnEnable run (before the next object wakes).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            UnityPlayer.AssetCreated(so);
            return so;
        }
    }
}
