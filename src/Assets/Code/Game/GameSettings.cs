/*
 * Gathers shared game-wide values: physics and reach constants, timing and version numbers,
 * world-size radii, and save and prefab folder paths. The folder paths are built lazily from
 * Application.persistentDataPath and cached in static fields.
 */
using Assets.Code.Forge;
using UnityEngine;
using Assets.Code.Entities;

public static class GameSettings
{
    public static readonly float Gravity = 9.81f;
    public static readonly float StandardBlockReach = 3;
    /// <summary>
    /// Unlike the readonly values above, this can be changed at runtime.
    /// </summary>
    public static float MOUSE_SENSITIVITY = 1f;

    public static class GameConstants
    {
        public const float LifeTime = 1920f;
        public const int MaxAge = 90;
        public const float BabyToChildTime = 3840f;
        // 15 to 60 minutes
        public const float KinFindParterMinTime = 900f;
        public const float KinFindParterMaxTime = 3600f;

        public const int ISOMETRIC_QUALITY_LEVEL = 4;
    }

    // How much time in seconds should an
    // action be idle to be despawned.
    public const float IdleTimeout = 2f;
    public const int SETTINGS_VERSION = 4;
    // This setting should be incremented
    // if the prefab default state changes.
    public const int PREFAB_VERSION = 1;
    public const int SAVE_VERSION_MAJOR = 8;
    public const int SAVE_VERSION_MINOR = 0;
    public const int SAVE_VERSION_BUILD = 0;

    /// <summary>
    /// Mutable static, so any code can change it at runtime.
    /// </summary>
    public static float BalancePCT = 0f;

    public const string INVENTORY_CONTROLLER_TAG = "Coop";

    /// <summary>
    /// Maps each WorldSize to a block radius; for example, Medium gives 192. Any value not listed
    /// throws NotImplementedException carrying the enum name, so a new WorldSize needs a case here.
    /// </summary>
    public static int WorldSizeToBlockRadius(WorldSize worldSize)
    {
        switch (worldSize)
        {
            case WorldSize.Small:
                return 128;
            case WorldSize.Medium:
                return 192;
            case WorldSize.Large:
                return 256;
            case WorldSize.ExtraLarge:
                return 320;
            case WorldSize.Huge:
                return 384;
            case WorldSize.PrefabEditor:
                return 8;
            default:
                throw new System.NotImplementedException(worldSize.ToString());
        }
    }

    private static string saveGameRoot;
    private static string demoGameRoot;
    private static string prefabSaveRoot;

    public static string SaveGameRoot
    {
        get
        {
            // The path is built on the first read and reused after that; persistentDataPath is
            // read only then.
            if (string.IsNullOrEmpty(saveGameRoot))
            {
                saveGameRoot = Application.persistentDataPath + "/Saves";
            }

            return saveGameRoot;
        }
    }
    
    public static string PrefabSaveRoot
    {
        get
        {
            // Same lazy caching as SaveGameRoot, but under a Prefabs subfolder.
            if (string.IsNullOrEmpty(prefabSaveRoot))
            {
                prefabSaveRoot = Application.persistentDataPath + "/Prefabs";
            }

            return prefabSaveRoot;
        }
    }
    
    public const string GAME_VERSION = "a8.1";
    public const string INVENTORY_GRASS_BLOCK_NAME = "Grass92";

    /// <summary>
    /// Always resolves to the normal save folder.
    /// </summary>
    public static string CurrentSaveRoot {
        get
        {
            return SaveGameRoot;
        }
    }
}
