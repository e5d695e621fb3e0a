// Stand-in for Steamworks.SteamMatchmaking (Steamworks.NET; not available here). No Steam client runs here: requests go nowhere and no lobby has data.
namespace Steamworks
{
    /// <summary>
    /// Request calls return void here, while the Steamworks.NET ones return a SteamAPICall_t
    /// handle; lookups give zero ids and counts, false, or empty strings.
    /// </summary>
    public static class SteamMatchmaking
    {
        public static void CreateLobby(ELobbyType lobbyType, int maxMembers)
        {
        }

        public static void JoinLobby(CSteamID steamIDLobby)
        {
        }

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
        }

        public static void RequestLobbyList()
        {
        }

        public static CSteamID GetLobbyByIndex(int lobby)
        {
            return new CSteamID(0);
        }

        public static bool RequestLobbyData(CSteamID steamIDLobby)
        {
            return false;
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string key)
        {
            return string.Empty;
        }

        public static bool SetLobbyData(CSteamID steamIDLobby, string key, string value)
        {
            return false;
        }

        public static int GetLobbyMemberLimit(CSteamID steamIDLobby)
        {
            return 0;
        }

        public static int GetNumLobbyMembers(CSteamID steamIDLobby)
        {
            return 0;
        }

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int member)
        {
            return new CSteamID(0);
        }

        public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] msgBody, int msgBodySize)
        {
            return false;
        }

        public static int GetLobbyChatEntry(CSteamID steamIDLobby, int chatID, out CSteamID steamIDUser, byte[] data, int dataSize, out EChatEntryType chatEntryType)
        {
            steamIDUser = new CSteamID(0);
            chatEntryType = EChatEntryType.k_EChatEntryTypeInvalid;
            return 0;
        }
    }
}
