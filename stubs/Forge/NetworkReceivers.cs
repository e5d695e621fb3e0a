// Stand-in for BeardedManStudios.Network.NetworkReceivers (Forge Networking; not available here).
namespace BeardedManStudios.Network
{
    public enum NetworkReceivers
    {
        All,
        AllBuffered,
        Others,
        OthersBuffered,
        Server
    }
}
