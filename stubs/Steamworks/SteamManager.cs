// Stand-in for SteamManager (Steamworks.NET sample script; not available here). No Steam client runs here.
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public static bool Initialized
    {
        // Always false here; the sample script's is true once SteamAPI.Init succeeds.
        get { return false; }
    }
}
