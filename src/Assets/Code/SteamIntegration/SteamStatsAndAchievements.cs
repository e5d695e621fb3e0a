using System.Collections.Generic;
using System.Linq;
using Steamworks;
using UnityEngine;

namespace Assets.Code.SteamIntegration
{
	/// <summary>
	/// Unlocks the game's Steam achievements, once Steam has the player's stats
	/// </summary>
	public class SteamStatsAndAchievements : MonoBehaviour
	{
		/// <summary>
		/// The achievements, named as their Steam API names
		/// </summary>
		public enum Achievement
		{
			ACH_TUTORIAL_COMPLETED,
			ACH_APPRENTICE_LOGGER,
			ACH_MASTER_LOGGER,
			ACH_APPRENTICE_MINER,
			ACH_APPRENTICE_FARMER,
			ACH_MASTER_FARMER,
			ACH_APPRENTICE_CHEF,
			ACH_APPRENTICE_CRAFTSMAN,
			ACH_COSY_HOME,
			ACH_POWER_UP,
			ACH_FIT_FOR_SURVIVAL
		}

		private EClientGameState gameState;
		private bool requestedStats;
		private readonly HashSet<Achievement> unlocked = new HashSet<Achievement>();
		private readonly HashSet<Achievement> pending = new HashSet<Achievement>();

		/// <summary>
		/// Achievements are only handed to Steam while the game is active
		/// </summary>
		public void OnGameStateChange(EClientGameState state)
		{
			gameState = state;
		}

		/// <summary>
		/// Unlocks an achievement (once); it is sent to Steam when Steam runs and has the player's stats
		/// </summary>
		public void UnlockAchievement(Achievement achievement)
		{
			if (unlocked.Add(achievement))
			{
				pending.Add(achievement);
			}
		}

		private void Update()
		{
			if (!SteamManager.Initialized || gameState != EClientGameState.k_EClientGameActive || pending.Count == 0)
				return;

			if (!requestedStats)
			{
				requestedStats = SteamUserStats.RequestCurrentStats();
				return;
			}

			var stored = pending.Where(a => SteamUserStats.SetAchievement(a.ToString())).ToList();
			if (stored.Count > 0)
			{
				pending.ExceptWith(stored);
				SteamUserStats.StoreStats();
			}
		}
	}
}
