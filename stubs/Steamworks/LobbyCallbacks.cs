// Stand-in for the lobby callback structs of Steamworks.NET (LobbyDataUpdate_t, LobbyMatchList_t, LobbyCreated_t, LobbyChatMsg_t, LobbyChatUpdate_t, GameLobbyJoinRequested_t; not available here).
namespace Steamworks
{
    public struct LobbyDataUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public byte m_bSuccess;
    }

    public struct LobbyMatchList_t
    {
        public uint m_nLobbiesMatching;
    }

    public struct LobbyCreated_t
    {
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyChatMsg_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_iChatID;
    }

    public struct LobbyChatUpdate_t
    {
        public ulong m_ulSteamIDLobby;
    }

    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
    }
}
