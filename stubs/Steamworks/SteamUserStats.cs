// Stand-in for Steamworks.SteamUserStats (Steamworks.NET; not available here). No Steam client runs here, so every call fails.
namespace Steamworks
{
    public static class SteamUserStats
    {
        public static bool RequestCurrentStats()
        {
            return false;
        }

        public static bool ResetAllStats(bool achievementsToo)
        {
            return false;
        }

        public static bool SetAchievement(string name)
        {
            return false;
        }

        public static bool StoreStats()
        {
            return false;
        }
    }
}
