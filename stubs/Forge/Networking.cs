// Stand-in for BeardedManStudios.Network.Networking (Forge Networking; not available here).
// This machine is the only peer: hosting makes it the server at once, joining a host never gets an answer.
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace BeardedManStudios.Network
{
    public static class Networking
    {
        /// <summary>Seconds a client waits for the host before its socket reports connectTimeout.</summary>
        private const float ConnectTimeoutSeconds = 10f;

        public static NetWorker PrimarySocket { get; private set; }

        public static event Action<NetWorker> connected;

        public static NetWorker Host(ushort port)
        {
            var socket = new NetWorker(true);
            PrimarySocket = socket;
            NetworkingManager.Instance.StartCoroutine(SetupSceneObjects(socket));
            SetupSceneObjectsNow();
            if (connected != null)
            {
                connected(socket);
            }
            return socket;
        }

        public static NetWorker Connect(string host, ushort port)
        {
            var socket = new NetWorker(false);
            PrimarySocket = socket;
            NetworkingManager.Instance.StartCoroutine(WaitForAnswer(socket));
            return socket;
        }

        public static void Disconnect()
        {
            PrimarySocket = null;
            SimpleNetworkedMonoBehavior.NetworkedBehaviors.Clear();
        }

        public static void InitializeFirewallCheck(ushort port)
        {
        }

        /// <summary>
        /// receivers is ignored in this stub, and the object is made only on this machine. Forge
        /// creates it on the chosen peers.
        /// </summary>
        public static void Instantiate(GameObject obj, NetworkReceivers receivers, Action<SimpleNetworkedMonoBehavior> callback)
        {
            var go = (GameObject)UnityEngine.Object.Instantiate(obj);
            var behaviors = go.GetComponentsInChildren<SimpleNetworkedMonoBehavior>(true);
            foreach (var behavior in behaviors)
            {
                behavior.Setup();
            }
            var root = go.GetComponent<SimpleNetworkedMonoBehavior>();
            if (root == null)
            {
                root = behaviors.FirstOrDefault();
            }
            if (callback != null && root != null)
            {
                callback(root);
            }
        }

        /// <summary>Destroys a networked object on every peer; this machine is the only one.</summary>
        public static void Destroy(SimpleNetworkedMonoBehavior behavior)
        {
            UnityEngine.Object.Destroy(behavior.gameObject);
        }

        private static void SetupSceneObjectsNow()
        {
            foreach (var behavior in UnityEngine.Object.FindObjectsOfType<SimpleNetworkedMonoBehavior>())
            {
                if (!behavior.IsSetup)
                {
                    behavior.Setup();
                }
            }
        }

        // Objects of the scene that are built in the same frame as the host starts come up one frame later.
        private static IEnumerator SetupSceneObjects(NetWorker socket)
        {
            yield return null;
            if (PrimarySocket == socket)
            {
                SetupSceneObjectsNow();
            }
        }

        private static IEnumerator WaitForAnswer(NetWorker socket)
        {
            float start = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - start < ConnectTimeoutSeconds)
            {
                yield return null;
            }
            if (PrimarySocket == socket)
            {
                PrimarySocket = null;
            }
            socket.TimedOut();
        }
    }
}
