// Stand-in for UnityEngine.SceneManagement.Scene (Unity engine; not available here).
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        internal string sceneName;

        public string name { get { return sceneName; } }

        public bool isLoaded { get { return handle != 0 && SceneManager.IsLoaded(handle); } }
    }
}
