using BuildPlus;
using UnityEngine;

namespace Assets.Code.Library
{
    /// <summary>
    /// Holds the game's build information (version and release notes) as an asset
    /// </summary>
    public class BuildPlusSO : ScriptableObject
    {
        public BuildInfo build = new BuildInfo
        {
            CurrentVersion = new BuildVersion { major = 8, minor = 0, build = 0, dateString = "2026-08-01" },
            releaseNotes = "Version 8.0.0"
        };
    }
}
