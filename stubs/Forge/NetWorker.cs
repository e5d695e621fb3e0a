// Stand-in for BeardedManStudios.Network.NetWorker (Forge Networking; not available here).
// No socket is ever opened: a server socket has only this machine as its player, a client socket never gets an answer.
using System;

namespace BeardedManStudios.Network
{
    public class NetWorker
    {
        public static float BandwidthIn { get { return 0f; } }
        public static float BandwidthOut { get { return 0f; } }

        public bool IsServer { get; private set; }
        public NetworkingPlayer Me { get; private set; }

        /// <summary>Raised when a client socket gets no answer from the host in time.</summary>
        public event Action connectTimeout;

        public NetWorker(bool isServer)
        {
            IsServer = isServer;
            Me = new NetworkingPlayer(0, isServer ? "Server" : "Client");
        }

        internal void TimedOut()
        {
            if (connectTimeout != null)
            {
                connectTimeout();
            }
        }
    }
}
