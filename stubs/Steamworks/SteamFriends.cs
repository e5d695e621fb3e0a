// Stand-in for Steamworks.SteamFriends (Steamworks.NET; not available here). No Steam client runs here: no names, no overlay.
namespace Steamworks
{
    public static class SteamFriends
    {
        public static string GetPersonaName()
        {
            // Always empty here; Steamworks.NET returns the user's Steam name.
            return string.Empty;
        }

        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            return string.Empty;
        }

        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
        }
    }
}
