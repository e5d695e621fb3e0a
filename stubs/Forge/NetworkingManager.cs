// Stand-in for BeardedManStudios.Network.NetworkingManager (Forge Networking; not available here).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BeardedManStudios.Network
{
    public class NetworkingManager : MonoBehaviour
    {
        private static NetworkingManager instance;

        /// <summary>Prefabs that may be created through Networking.Instantiate.</summary>
        public List<GameObject> NetworkInstantiates = new List<GameObject>();

        public static NetworkingManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = FindObjectOfType<NetworkingManager>();
                }
                if (instance == null)
                {
                    instance = new GameObject("NetWorker Authority").AddComponent<NetworkingManager>();
                }
                return instance;
            }
        }

        public NetWorker OwningNetWorker
        {
            get { return Networking.PrimarySocket; }
        }

        // The message queue: RPCs received since the last frame, run in order at the next one.
        private static readonly List<Action> messages = new List<Action>();

        private void Awake()
        {
            instance = this;
        }

        internal void Queue(Action message)
        {
            messages.Add(message);
        }

        private void Update()
        {
            var received = messages.ToArray();
            messages.Clear();
            foreach (var message in received)
            {
                try
                {
                    message();
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }
    }
}
