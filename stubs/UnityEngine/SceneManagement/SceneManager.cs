// Stand-in for UnityEngine.SceneManagement.SceneManager (Unity engine; not available here): the host builds each scene by name;
// a load replaces the loaded scenes (Unity's single mode).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        class Pending
        {
            public string name;
            public AsyncOperation operation;
            public Scene unload;
        }

        static readonly List<Scene> loaded = new List<Scene>();
        static readonly List<Pending> pending = new List<Pending>();
        static int nextHandle = 2;
        static Scene active = new Scene { handle = 1, sceneName = "" };
        static Scene? building;

        internal static readonly Scene DontDestroyScene = new Scene { handle = -1, sceneName = "DontDestroyOnLoad" };

        static SceneManager()
        {
            loaded.Add(active);
        }

        internal static Scene CreationScene { get { return building ?? active; } }

        internal static bool IsLoaded(int handle) { return loaded.Any(s => s.handle == handle); }

        public static Scene GetSceneByName(string name)
        {
            return loaded.FirstOrDefault(s => s.sceneName == name);
        }

        public static void LoadScene(string sceneName)
        {
            pending.Add(new Pending { name = sceneName, operation = new AsyncOperation() });
        }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            // The operation is done at the start of the next frame, whatever the scene, while
            // Unity loads in the background over as many frames as loading takes.
            var p = new Pending { name = sceneName, operation = new AsyncOperation() };
            pending.Add(p);
            return p.operation;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var p = new Pending { unload = scene, operation = new AsyncOperation() };
            pending.Add(p);
            return p.operation;
        }

        // At the start of a frame: unload, or destroy the old scenes and let the host build the new one.
        internal static void ProcessPending()
        {
            var batch = pending.ToArray();
            pending.Clear();
            foreach (var p in batch)
            {
                if (p.name == null)
                {
                    DestroyScene(p.unload.handle);
                    loaded.RemoveAll(s => s.handle == p.unload.handle);
                    p.operation.done = true;
                    continue;
                }
                foreach (var s in loaded) DestroyScene(s.handle);
                loaded.Clear();
                var scene = new Scene { handle = nextHandle++, sceneName = p.name };
                loaded.Add(scene);
                active = scene;
                building = scene;
                try
                {
                    if (UnityPlayer.SceneBuilder != null) UnityPlayer.SceneBuilder(p.name);
                }
                finally
                {
                    building = null;
                }
                p.operation.done = true;
            }
        }

        static void DestroyScene(int handle)
        {
            foreach (var go in UnityPlayer.SceneObjects.ToArray())
                if (!go.destroyed && go.scene.handle == handle && go.transform.parentTransform == null)
                    UnityPlayer.DestroyNow(go);
        }

        internal static void Reset()
        {
            pending.Clear();
            loaded.Clear();
            active = new Scene { handle = 1, sceneName = "" };
            loaded.Add(active);
            nextHandle = 2;
            building = null;
        }
    }
}
