using System;
using BeardedManStudios.Network;
using UnityEngine;

namespace Assets.Code.Library
{
    /// <summary>
    /// Starts this game's network session: hosts it (new, loaded and editor games) or joins a host (network client)
    /// </summary>
    public class ForgeServer : MonoBehaviour
    {
        private static ForgeServer instance;

        [SerializeField]
        private ushort port = 25565;

        /// <summary>
        /// Raised when a client gets no answer from the host
        /// </summary>
        public event Action OnClientConnectTimeout;

        public static ForgeServer Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = FindObjectOfType<ForgeServer>() ?? new GameObject("ForgeServer").AddComponent<ForgeServer>();
                }
                return instance;
            }
        }

        private void Awake()
        {
            instance = this;
        }

        /// <summary>
        /// Hosts the game on this machine
        /// </summary>
        public void StartServer()
        {
            Debug.Log("Starting server on port " + port);
            Networking.Host(port);
        }

        /// <summary>
        /// Joins the host at its public address, or its LAN address when no public one is known
        /// </summary>
        public void StartClient(string hostIP, string lanIP)
        {
            var address = string.IsNullOrEmpty(hostIP) ? lanIP : hostIP;

            var socket = Networking.Connect(address, port);
            socket.connectTimeout += () =>
            {
                Debug.Log("No answer from server @ " + address);
                if (OnClientConnectTimeout != null)
                    OnClientConnectTimeout();
            };
        }
    }
}
