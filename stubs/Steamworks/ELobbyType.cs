// Stand-in for Steamworks.ELobbyType (Steamworks.NET; not available here).
namespace Steamworks
{
    public enum ELobbyType
    {
        k_ELobbyTypePrivate = 0,
        k_ELobbyTypeFriendsOnly = 1,
        k_ELobbyTypePublic = 2,
        k_ELobbyTypeInvisible = 3
    }
}
