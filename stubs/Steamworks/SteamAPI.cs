// Stand-in for Steamworks.SteamAPI (Steamworks.NET; not available here). No Steam client runs here.
namespace Steamworks
{
    public static class SteamAPI
    {
        /// <summary>
        /// Does nothing here, unlike Steamworks.NET, which shuts the Steam API down.
        /// </summary>
        public static void Shutdown()
        {
        }
    }
}
