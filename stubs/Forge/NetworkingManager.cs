// Stand-in for BeardedManStudios.Network.NetworkingManager (Forge Networking; not available here).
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

        private void Awake()
        {
            instance = this;
        }
    }
}
