// Stand-in for the Unity player loop (Unity engine; not available here): the host and the tests drive frames through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's player loop for the host and the tests. Each Frame wakes pending assets,
    /// calls Start, sends mouse messages, runs Update, plain coroutine steps, LateUpdate, OnGUI and
    /// end-of-frame coroutine steps, then carries out queued destroys and prunes its lists before
    /// time advances. The static lists of behaviours, colliders and coroutines are filled as
    /// components and assets are created. Magic methods are found by reflection and cached per
    /// type, and Reset empties all of it between tests.
    /// </summary>
    public static class UnityPlayer
    {
        public static Action<string> SceneBuilder;

        internal static readonly List<GameObject> SceneObjects = new List<GameObject>();
        internal static readonly Dictionary<string, Object> RegisteredResources = new Dictionary<string, Object>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<MonoBehaviour> mouseReceivers = new List<MonoBehaviour>();
        static readonly List<ScriptableObject> loadingAssets = new List<ScriptableObject>();
        static GameObject mouseOver;
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        // ---- the host's API ----

        public static void Frame()
        {
            LoadAssets();
            Time.BeginFrame();
            Input.BeginFrame();
            SceneManagement.SceneManager.ProcessPending();
            RunStarts();
            SendMouseEvents();
            // Nothing here calls FixedUpdate, unlike Unity, which calls it on its fixed timestep
            // ahead of Update.
            foreach (var b in behaviours.ToArray())
                if (b.started && Runs(b)) Call(b, "Update");
            RunCoroutines(false);
            foreach (var b in behaviours.ToArray())
                if (b.started && Runs(b)) Call(b, "LateUpdate");
            // After the frame is drawn: OnGUI once a frame (its GUI calls draw nothing here).
            foreach (var b in behaviours.ToArray())
                if (b.started && Runs(b)) Call(b, "OnGUI");
            RunCoroutines(true);
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
            SceneObjects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            colliders.RemoveAll(c => c.destroyed);
            mouseReceivers.RemoveAll(b => b.destroyed);
            coroutines.RemoveAll(c => c.finished);
            Input.EndFrame();
            Time.Advance();
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        public static void Reset()
        {
            // As when the player stops: OnDisable/OnDestroy run (the game's worker threads end there).
            foreach (var go in SceneObjects.ToArray())
                if (!go.destroyed && go.transform.parentTransform == null) DestroyNow(go);
            foreach (var go in SceneObjects.ToArray())
            {
                go.destroyed = true;
                foreach (var c in go.components) c.destroyed = true;
            }
            SceneObjects.Clear();
            RegisteredResources.Clear();
            behaviours.Clear();
            colliders.Clear();
            mouseReceivers.Clear();
            mouseOver = null;
            coroutines.Clear();
            destroyQueue.Clear();
            SceneManagement.SceneManager.Reset();
            Time.Reset();
            Input.Reset();
            PlayerPrefs.Clear();
            Screen.Reset();
            Application.ClearLogHandlers();
        }

        public static void RegisterResource(string path, Object asset)
        {
            var go = asset as GameObject;
            if (go != null)
            {
                foreach (var g in go.SelfAndDescendants())
                {
                    g.isAsset = true;
                    SceneObjects.Remove(g);
                }
                behaviours.RemoveAll(b => b.gameObject != null && b.gameObject.isAsset);
                colliders.RemoveAll(c => c.gameObject != null && c.gameObject.isAsset);
                mouseReceivers.RemoveAll(b => b.gameObject != null && b.gameObject.isAsset);
            }
            RegisteredResources[path] = asset;
        }

        public static void PressKey(KeyCode key)
        {
            Input.Press(key);
        }

        /// <summary>Turns the mouse wheel by that many notches in the next frame (forward is positive).</summary>
        public static void Scroll(float notches)
        {
            Input.Scroll(notches);
        }

        /// <summary>Holds a key or mouse button down from the next frame on until released (a drag).</summary>
        public static void HoldKey(KeyCode key, bool hold)
        {
            Input.Hold(key, hold);
        }

        // ---- lifecycle ----

        static bool Runs(Behaviour b)
        {
            return !b.destroyed && b.isEnabled && b.owner != null && b.owner.activeInHierarchy;
        }

        static void RunStarts()
        {
            foreach (var b in behaviours.ToArray())
            {
                if (b.started || !b.awoken || !Runs(b)) continue;
                b.started = true;
                var routine = Call(b, "Start") as IEnumerator;
                if (routine != null) StartCoroutine(b, routine);
            }
        }

        internal static void ComponentAdded(Component c)
        {
            var go = c.owner;
            if (go.isAsset) return;
            var mb = c as MonoBehaviour;
            if (mb != null) behaviours.Add(mb);
            if (mb != null && TakesMouseMessages(mb.GetType())) mouseReceivers.Add(mb);
            if (c is Collider) colliders.Add((Collider)c);
            if (go.activeInHierarchy) Wake(c);
        }

        internal static void AssetCreated(ScriptableObject asset)
        {
            loadingAssets.Add(asset);
        }

        // Assets made since the last object woke or frame began, their fields now filled: Awake, then OnEnable.
        static void LoadAssets()
        {
            // Unity calls a ScriptableObject's Awake and OnEnable inside CreateInstance, before
            // any field can be set; this stub holds them back until the next wake of a
            // MonoBehaviour or the next frame start.
            while (loadingAssets.Count > 0)
            {
                var asset = loadingAssets[0];
                loadingAssets.RemoveAt(0);
                Call(asset, "Awake");
                Call(asset, "OnEnable");
            }
        }

        static void Wake(Component c)
        {
            if (c is MonoBehaviour) LoadAssets();
            if (!c.awoken)
            {
                c.awoken = true;
                Call(c, "Awake");
            }
            var b = c as Behaviour;
            if (!c.destroyed && (b == null || b.isEnabled)) Call(c, "OnEnable");
        }

        // OnMouseEnter/OnMouseOver/OnMouseExit, before Update: to the object of the nearest collider on the main
        // camera's ray through the mouse (Ignore Raycast's layer left out), as Unity sends them.
        static void SendMouseEvents()
        {
            GameObject hit = null;
            // (no object that takes these messages: nothing to send, the ray is spared)
            var camera = mouseOver != null || mouseReceivers.Any(Runs) ? Camera.main : null;
            if (camera != null)
            {
                var ray = camera.ScreenPointToRay(Input.mousePosition);
                float nearest = camera.farClipPlane;
                foreach (var c in colliders.ToArray())
                {
                    float distance;
                    // The hit test uses each collider's axis-aligned bounds box, unlike Unity,
                    // which raycasts against the collider's own shape, so a ray can hit the
                    // corners of a box around a sphere or mesh collider.
                    if (!c.destroyed && c.enabled && c.gameObject.activeInHierarchy && c.gameObject.layer != 2 && c.bounds.IntersectRay(ray, out distance) && distance <= nearest)
                    {
                        nearest = distance;
                        hit = c.gameObject;
                    }
                }
            }
            if (mouseOver != hit)
            {
                if (mouseOver != null) SendMouseMessage(mouseOver, "OnMouseExit");
                mouseOver = hit;
                if (hit != null) SendMouseMessage(hit, "OnMouseEnter");
            }
            if (hit != null) SendMouseMessage(hit, "OnMouseOver");
        }

        static bool TakesMouseMessages(Type type)
        {
            return Method(type, "OnMouseOver") != null || Method(type, "OnMouseEnter") != null || Method(type, "OnMouseExit") != null;
        }

        static void SendMouseMessage(GameObject go, string message)
        {
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour && Runs((MonoBehaviour)c)) Call(c, message);
        }

        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            if (go.isAsset || go.destroyed || go.activeInHierarchy == wasActive) return;
            Propagate(go, !wasActive, true);
        }

        static void Propagate(GameObject go, bool nowActive, bool root)
        {
            if (!go.active && !root) return;
            foreach (var c in go.components.ToArray())
            {
                if (c.destroyed) continue;
                if (nowActive)
                {
                    Wake(c);
                }
                else
                {
                    var b = c as Behaviour;
                    if (c.awoken && (b == null || b.isEnabled)) Call(c, "OnDisable");
                    if (c is MonoBehaviour) StopCoroutines((MonoBehaviour)c, null);
                }
            }
            foreach (var child in go.transform.children.ToArray()) Propagate(child.gameObject, nowActive, false);
        }

        internal static void QueueDestroy(Object obj)
        {
            destroyQueue.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            var go = obj as GameObject;
            if (go != null)
            {
                if (go.transform.parentTransform != null) go.transform.parentTransform.children.Remove(go.transform);
                DestroyTree(go, go.activeInHierarchy);
                return;
            }
            var c = obj as Component;
            if (c != null)
            {
                if (c is Transform) return;
                DestroyComponent(c, c.owner != null && c.owner.activeInHierarchy);
                if (c.owner != null) c.owner.components.Remove(c);
                return;
            }
            obj.destroyed = true;
        }

        static void DestroyTree(GameObject go, bool active)
        {
            active = active && go.active;
            foreach (var child in go.transform.children.ToArray()) DestroyTree(child.gameObject, active);
            foreach (var c in go.components.ToArray()) DestroyComponent(c, active);
            go.destroyed = true;
        }

        static void DestroyComponent(Component c, bool active)
        {
            var b = c as Behaviour;
            if (c.awoken && active && (b == null || b.isEnabled)) Call(c, "OnDisable");
            if (c.awoken) Call(c, "OnDestroy");
            if (c is MonoBehaviour) StopCoroutines((MonoBehaviour)c, null);
            c.destroyed = true;
        }

        // Magic methods (Awake, Start, Update...) found by reflection, private or public, in the class or its bases.
        internal static object Call(Object c, string name)
        {
            var m = Method(c.GetType(), name);
            if (m == null) return null;
            try
            {
                return m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        static MethodInfo Method(Type type, string name)
        {
            Dictionary<string, MethodInfo> byName;
            if (!methods.TryGetValue(type, out byName)) methods[type] = byName = new Dictionary<string, MethodInfo>();
            MethodInfo m;
            if (!byName.TryGetValue(name, out m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                byName[name] = m;
            }
            return m;
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            // On an inactive object Unity logs this error and returns null; this stub returns a
            // Coroutine that is already marked finished instead.
            if (routine == null || owner.owner == null || !owner.owner.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                co.finished = true;
                return co;
            }
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in coroutines)
                if (co.owner == (object)owner && (routine == null || co.routine == routine)) co.finished = true;
        }

        static void Step(Coroutine co)
        {
            try
            {
                if (!co.routine.MoveNext())
                {
                    co.finished = true;
                    if (co.parent != null && !co.parent.finished && co.parent.waitFor == co) Step(co.parent);
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                co.finished = co.failed = true;
                return;
            }
            co.frame = Time.frameCount;
            var y = co.routine.Current;
            var seconds = y as WaitForSeconds;
            if (seconds != null) co.resumeAt = Time.time + seconds.seconds;
            var nested = y as IEnumerator;
            co.waitFor = y;
            if (nested != null)
            {
                var child = new Coroutine { owner = co.owner, routine = nested, parent = co };
                co.waitFor = child;
                coroutines.Add(child);
                Step(child);
            }
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            var w = co.waitFor;
            if (w is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame || co.frame == Time.frameCount) return false;
            if (w is WaitForSeconds) return Time.time >= co.resumeAt;
            if (w is Coroutine) return ((Coroutine)w).finished && !((Coroutine)w).failed;
            if (w is AsyncOperation) return ((AsyncOperation)w).isDone;
            return true;
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.finished) continue;
                if (co.owner.destroyed) co.finished = true;
                else if (Ready(co, endOfFrame)) Step(co);
            }
        }
    }
}
