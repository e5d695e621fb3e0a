using System;
using System.Collections.Generic;
using System.Text;
using Steamworks;
using UnityEngine;

namespace Assets.Code.SteamIntegration
{
	/// <summary>
	/// One Steam lobby: creates, joins and leaves it, keeps its chat and lists its players
	/// </summary>
	public class SteamLobbyManager : MonoBehaviour
	{
		/// <summary>
		/// A chat log that reports each new line
		/// </summary>
		public class ChatLog : List<string>
		{
			public event Action CollectionChanged;

			public void AddLine(string line)
			{
				Add(line);
				if (CollectionChanged != null)
					CollectionChanged();
			}
		}

		private const string NameKey = "name";
		private const string ServerIPKey = "serverIP";
		private const string LanIPKey = "lanIP";

		/// <summary>
		/// Raised when the player accepts an invite to a lobby (from the Steam overlay)
		/// </summary>
		public static event Action<CSteamID> OnUserAcceptsLobbyInvite;

		private static Action<IEnumerable<CSteamID>> onMatchingLobbies;
		private static Callback<LobbyMatchList_t> lobbyMatchList;
		private static Callback<GameLobbyJoinRequested_t> lobbyJoinRequested;

		private readonly ChatLog chat = new ChatLog();
		private Callback<LobbyCreated_t> lobbyCreated;
		private Callback<LobbyChatMsg_t> lobbyChatMsg;
		private Callback<LobbyChatUpdate_t> lobbyChatUpdate;
		private string pendingName;
		private string pendingServerIP;
		private string pendingLanIP;

		/// <summary>
		/// Raised when a player enters or leaves the lobby
		/// </summary>
		public event Action OnPlayerEntryChanged;

		public CSteamID LobbyID { get; private set; }

		public ChatLog Chat
		{
			get { return chat; }
		}

		public string LobbyName
		{
			get { return SteamMatchmaking.GetLobbyData(LobbyID, NameKey); }
		}

		/// <summary>
		/// The host's addresses, as the lobby's creator published them
		/// </summary>
		public static string GetServerIP(CSteamID lobbyID)
		{
			return SteamMatchmaking.GetLobbyData(lobbyID, ServerIPKey);
		}

		public static string GetLanIP(CSteamID lobbyID)
		{
			return SteamMatchmaking.GetLobbyData(lobbyID, LanIPKey);
		}

		private void Awake()
		{
			lobbyCreated = Callback<LobbyCreated_t>.Create(OnLobbyCreated);
			lobbyChatMsg = Callback<LobbyChatMsg_t>.Create(OnLobbyChatMsg);
			lobbyChatUpdate = Callback<LobbyChatUpdate_t>.Create(OnLobbyChatUpdate);
		}

		/// <summary>
		/// Asks Steam for a new lobby; its name and the host's addresses are published once it exists
		/// </summary>
		public void CreateNewLobby(ELobbyType lobbyType, int players, string name, string serverIP, string lanIP)
		{
			pendingName = name;
			pendingServerIP = serverIP;
			pendingLanIP = lanIP;
			SteamMatchmaking.CreateLobby(lobbyType, players);
		}

		/// <summary>
		/// Makes this manager look after an existing lobby
		/// </summary>
		public void AssignLobby(CSteamID lobbyID)
		{
			LobbyID = lobbyID;
		}

		public void JoinLobby()
		{
			SteamMatchmaking.JoinLobby(LobbyID);
		}

		public void LeaveLobby()
		{
			SteamMatchmaking.LeaveLobby(LobbyID);
			chat.Clear();
		}

		public void InvitePlayer()
		{
			SteamFriends.ActivateGameOverlayInviteDialog(LobbyID);
		}

		public void SendChatMessage(string text)
		{
			var body = Encoding.UTF8.GetBytes(text);
			SteamMatchmaking.SendLobbyChatMsg(LobbyID, body, body.Length);
		}

		public List<string> GetPlayerNames()
		{
			var names = new List<string>();
			var count = SteamMatchmaking.GetNumLobbyMembers(LobbyID);
			for (var i = 0; i < count; i++)
			{
				names.Add(SteamFriends.GetFriendPersonaName(SteamMatchmaking.GetLobbyMemberByIndex(LobbyID, i)));
			}
			return names;
		}

		/// <summary>
		/// Sets the handler of the next lobby list (see <see cref="GetAllLobbies"/>)
		/// </summary>
		public static void NotifyOnMatchingLobbies(Action<IEnumerable<CSteamID>> callback)
		{
			onMatchingLobbies = callback;
			if (lobbyMatchList == null)
			{
				lobbyMatchList = Callback<LobbyMatchList_t>.Create(OnLobbyMatchList);
				lobbyJoinRequested = Callback<GameLobbyJoinRequested_t>.Create(OnLobbyJoinRequested);
			}
		}

		/// <summary>
		/// Asks Steam for the list of open lobbies
		/// </summary>
		public static void GetAllLobbies()
		{
			SteamMatchmaking.RequestLobbyList();
		}

		private static void OnLobbyMatchList(LobbyMatchList_t result)
		{
			var ids = new List<CSteamID>();
			for (var i = 0; i < result.m_nLobbiesMatching; i++)
			{
				ids.Add(SteamMatchmaking.GetLobbyByIndex(i));
			}
			if (onMatchingLobbies != null)
				onMatchingLobbies(ids);
		}

		private static void OnLobbyJoinRequested(GameLobbyJoinRequested_t request)
		{
			if (OnUserAcceptsLobbyInvite != null)
				OnUserAcceptsLobbyInvite(request.m_steamIDLobby);
		}

		private void OnLobbyCreated(LobbyCreated_t result)
		{
			if (pendingName == null || result.m_ulSteamIDLobby == 0)
				return;

			LobbyID = new CSteamID(result.m_ulSteamIDLobby);
			SteamMatchmaking.SetLobbyData(LobbyID, NameKey, pendingName);
			SteamMatchmaking.SetLobbyData(LobbyID, ServerIPKey, pendingServerIP);
			SteamMatchmaking.SetLobbyData(LobbyID, LanIPKey, pendingLanIP);
			pendingName = null;
		}

		private void OnLobbyChatMsg(LobbyChatMsg_t message)
		{
			if (message.m_ulSteamIDLobby != LobbyID.m_SteamID)
				return;

			CSteamID user;
			EChatEntryType type;
			var data = new byte[4096];
			var length = SteamMatchmaking.GetLobbyChatEntry(LobbyID, (int)message.m_iChatID, out user, data, data.Length, out type);
			if (type == EChatEntryType.k_EChatEntryTypeChatMsg)
			{
				chat.AddLine(string.Format("{0}: {1}", SteamFriends.GetFriendPersonaName(user), Encoding.UTF8.GetString(data, 0, length)));
			}
		}

		private void OnLobbyChatUpdate(LobbyChatUpdate_t update)
		{
			if (update.m_ulSteamIDLobby == LobbyID.m_SteamID && OnPlayerEntryChanged != null)
				OnPlayerEntryChanged();
		}
	}
}
