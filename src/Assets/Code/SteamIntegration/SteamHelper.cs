/*
 * Lazily created singleton component on a "SteamManager" object that wraps Steam calls for the
 * rest of the game. Awake registers it, keeps it across scene loads, adds the
 * stats-and-achievements component and reports the client as active. Lobbies are SteamLobbyManager
 * components added to the same GameObject and kept in a list, which GetLobby searches by lobby ID
 * before creating a new one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace Assets.Code.SteamIntegration
{
	public class SteamHelper : MonoBehaviour
	{
		static SteamHelper s_instance;
		public static SteamHelper Instance
		{
			// Reuses an existing object named SteamManager or creates one; AddComponent runs
			// Awake, which also sets s_instance.
			get
			{
				if (s_instance == null)
				{
					var go = GameObject.Find("SteamManager") ?? new GameObject("SteamManager");
					s_instance = go.AddComponent<SteamHelper>();
				}
				return s_instance;
			}
		}

		private List<SteamLobbyManager> lobbies = new List<SteamLobbyManager>();

		public SteamStatsAndAchievements steamStatsAndAchievements { get; private set; }

		private void Awake()
		{
			// Assigning here also covers a component placed in the scene rather than created
			// through Instance.
			s_instance = this;
			DontDestroyOnLoad(s_instance);
			steamStatsAndAchievements = Instance.gameObject.AddComponent<SteamStatsAndAchievements>();
			steamStatsAndAchievements.OnGameStateChange(EClientGameState.k_EClientGameActive);
		}

		private void ConnectToWorkshop()
		{
		}

		public void UnlockAchievement(SteamStatsAndAchievements.Achievement ach)
		{
			steamStatsAndAchievements.UnlockAchievement(ach);
		}

		/// <summary>
		/// Returns an empty string when Steam is not initialised.
		/// </summary>
		public string GetSteamPlayerName()
		{
			if (SteamManager.Initialized)
			{
				return SteamFriends.GetPersonaName();
			}
			return string.Empty;
		}

		public SteamLobbyManager CreateNewLobby(ELobbyType lobbyType, string name, int players, string serverIP, string lanip)
		{
			var lobby = Instance.gameObject.AddComponent<SteamLobbyManager>();
			lobby.name = string.Format("SteamLobbyManager [{0}]", lobby.LobbyID.m_SteamID);
			lobbies.Add(lobby);
			lobby.CreateNewLobby(lobbyType, players, name, serverIP, lanip);
			return lobby;
		}

		public SteamLobbyManager GetLobby(CSteamID lobbyID)
		{
			// Repeat calls with the same ID return the same manager; an unknown ID gets a new
			// manager bound to that lobby and added to the list.
			var lobby = lobbies.Find(s => s.LobbyID == lobbyID);
			if (lobby == null)
			{
				lobby = Instance.gameObject.AddComponent<SteamLobbyManager>();
				lobby.AssignLobby(lobbyID);
				lobby.name = string.Format("SteamLobbyManager [{0}]", lobby.LobbyID.m_SteamID);
				lobbies.Add(lobby);
			}
			return lobby;
		}

		public void GetLobbies(Action<IEnumerable<CSteamID>> lobbiesMatchingCallback)
		{
			// When Steam is not initialised nothing happens and the callback is never invoked;
			// otherwise the callback is registered before the search is sent.
			if (!SteamManager.Initialized)
				return;

			SteamLobbyManager.NotifyOnMatchingLobbies(lobbiesMatchingCallback);
			SteamLobbyManager.GetAllLobbies();
		}
	}
}
