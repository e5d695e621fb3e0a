// Stand-in for BeardedManStudios.Network.NetworkingPlayer (Forge Networking; not available here).
namespace BeardedManStudios.Network
{
    public class NetworkingPlayer
    {
        public string Name { get; private set; }

        public NetworkingPlayer(ulong networkId, string name)
        {
            Name = name;
        }
    }
}
