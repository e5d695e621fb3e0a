/*
 * Drives a lobby browser dialog with two states: a list of Steam lobbies, and the view inside a
 * joined lobby with players and chat. A refresh asks Steam for matching lobby IDs, requests data
 * for each and drops entries for lobbies no longer returned. The Steam LobbyDataUpdate callback
 * then creates or updates one clickable row per lobby. Clicking a row highlights it through its
 * Image, and joining switches state through TransitionTo, which hooks the lobby's chat and player
 * events and rebuilds the UI. An accepted Steam invite stores the target lobby and joins it once
 * that lobby's data arrives.
 */
using System.Linq;
using System.Collections.Generic;
using Assets.Code.Forge;
using Assets.Code.Library;
using Assets.Code.Rendering;
using Assets.Code.Rendering.Trees;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Code.SteamIntegration
{
	public class SteamLobbyController : MonoBehaviour
	{
		[Header("Config")]
		[SerializeField]
		private GameObject lobbyTextPrefab;
		[SerializeField]
		private Transform lobbyContentParent;
		[SerializeField]
		private Transform playerContentParent;
		[SerializeField]
		private Text dialogHeadingText;
		[SerializeField]
		private InputField chatInputField;

		[Header("Buttons")]
		[SerializeField]
		private Button joinLobbyButton;
		[SerializeField]
		private Button refreshLobbiesButton;
		[SerializeField]
		private Button backButton;
		[SerializeField]
		private Button inviteButton;

		/// <summary>
		/// Both dictionaries are keyed by lobby ID and kept in step: entries are added together in
		/// OnLobbyDataUpdate and removed together in RefreshLobbies.
		/// </summary>
		private Dictionary<CSteamID, SteamLobbyManager> lobbies = new Dictionary<CSteamID, SteamLobbyManager>();
		private Dictionary<CSteamID, GameObject> lobbyEntry = new Dictionary<CSteamID, GameObject>();
		private List<GameObject> playerEntries = new List<GameObject>();
		private List<GameObject> chatEntries = new List<GameObject>();

		/// <summary>
		/// Keeping a reference to the Steam callback keeps the registration alive.
		/// </summary>
		private Callback<LobbyDataUpdate_t> m_LobbyDataUpdate;

		private LobbyState lobbyState;
		private SteamLobbyManager currentLobby;

		/// <summary>
		/// Set by an accepted invite; the ID is added to each refresh until that lobby's data
		/// arrives and it is joined, which clears the flag.
		/// </summary>
		private bool joinLobbyOnRefresh;
		private CSteamID lobbyToJoin;

		private void Start()
		{
			// Sending works only inside a lobby; the field is cleared and refocused for the next
			// message.
			chatInputField.onEndEdit.AddListener(text =>
			{
				if (lobbyState == LobbyState.InLobby && currentLobby != null)
				{
					currentLobby.SendChatMessage(text);
					chatInputField.text = string.Empty;
					chatInputField.Select();
				}
			});
			backButton.onClick.AddListener(() =>
			{
				currentLobby.LeaveLobby();
				lobbyState = LobbyState.LobbyList;
				TransitionTo(lobbyState);
			});
			inviteButton.onClick.AddListener(() =>
			{
				currentLobby.InvitePlayer();
			});
			m_LobbyDataUpdate = Callback<LobbyDataUpdate_t>.Create(OnLobbyDataUpdate);
			joinLobbyButton.onClick.AddListener(JoinSelectedLobby);
			// Leaving a lobby goes to the list state, whose setup refreshes, so both branches end
			// in a refresh that includes the invited lobby.
			SteamLobbyManager.OnUserAcceptsLobbyInvite += delegate(CSteamID lobbyID)
			{
				gameObject.SetActive(true);
				joinLobbyOnRefresh = true;
				lobbyToJoin = lobbyID;
				if (lobbyState == LobbyState.InLobby)
				{
					currentLobby.LeaveLobby();
					lobbyState = LobbyState.LobbyList;
					TransitionTo(lobbyState);
				}
				else
				{
					RefreshLobbies();
				}
			};
			refreshLobbiesButton.onClick.AddListener(RefreshLobbies);
			RefreshLobbies();
			SetupLobbyListUI();
		}

		/// <summary>
		/// Also refreshes whenever the dialog is reactivated, such as by an accepted invite.
		/// </summary>
		private void OnEnable()
		{
			RefreshLobbies();
		}

		private void JoinSelectedLobby()
		{
			// The selected row is the one whose Image is enabled; the first such row is joined.
			foreach (var l in lobbyEntry)
			{
				if (l.Value.GetComponent<Image>().enabled)
				{
					currentLobby = lobbies[l.Key];
					currentLobby.JoinLobby();
					FindObjectOfType<MultiplayerClient>().JoinedLobby(currentLobby.LobbyID);
					lobbyState = LobbyState.InLobby;
					TransitionTo(lobbyState);
					break;
				}
			}
		}

		private void TransitionTo(LobbyState lobbyState)
		{
			switch (lobbyState)
			{
				// Needs a non-null currentLobby, since it unsubscribes from that lobby and then
				// clears it.
				case LobbyState.LobbyList:
					chatInputField.interactable = false;
					currentLobby.OnPlayerEntryChanged -= RefreshPlayerList;
					currentLobby.Chat.CollectionChanged -= OnChatUpdated;
					currentLobby = null;
					SetupLobbyListUI();
					break;
				case LobbyState.InLobby:
					chatInputField.interactable = true;
					// Chat is hooked here; player changes are hooked at the end of SetupInLobbyUI.
					currentLobby.Chat.CollectionChanged += OnChatUpdated;
					SetupInLobbyUI();
					break;
			}
		}

		private void SetupLobbyListUI()
		{
			playerEntries.ForEach(Destroy);
			playerEntries.Clear();
			chatEntries.ForEach(Destroy);
			chatEntries.Clear();
			// Shows the rows again that SetupInLobbyUI hid.
			lobbyEntry.Values.ToList().ForEach(l => l.gameObject.SetActive(true));
			joinLobbyButton.gameObject.SetActive(true);
			refreshLobbiesButton.gameObject.SetActive(true);
			backButton.gameObject.SetActive(false);
			inviteButton.gameObject.SetActive(false);
			RefreshLobbies();
			dialogHeadingText.text = "Game Browser";
		}

		private void OnChatUpdated()
		{
			// Each change notification adds one row, holding only the newest message.
			chatHandler(currentLobby.Chat.Last());
		}

		private void SetupInLobbyUI()
		{
			lobbyEntry.Values.ToList().ForEach(l => l.gameObject.SetActive(false));
			joinLobbyButton.gameObject.SetActive(false);
			refreshLobbiesButton.gameObject.SetActive(false);
			backButton.gameObject.SetActive(true);
			inviteButton.gameObject.SetActive(true);
			// Existing chat history is drawn once here; later messages arrive through
			// OnChatUpdated.
			currentLobby.Chat.ForEach(chatHandler);
			dialogHeadingText.text = string.Format("In Lobby: {0}", currentLobby.LobbyName);
			RefreshPlayerList();
			currentLobby.OnPlayerEntryChanged += RefreshPlayerList;
		}

		private void RefreshPlayerList()
		{
			// Ignored outside a lobby; otherwise all player rows are destroyed and rebuilt from
			// the current names.
			if (lobbyState == LobbyState.InLobby)
			{
				playerEntries.ForEach(Destroy);
				playerEntries.Clear();
				var playerNames = currentLobby.GetPlayerNames();
				foreach (var playerName in playerNames)
				{
					CreatePlayerText(playerName);
				}
			}
		}

		private void RefreshLobbies()
		{
			SteamHelper.Instance.GetLobbies(lobbyIDs =>
			{
				// Uses the sequence directly when it is already an array, otherwise copies it.
				var lobbyIdArray = (lobbyIDs as CSteamID[] ?? lobbyIDs.ToArray());
				if (joinLobbyOnRefresh)
				{
					// Example: the search returns A and B with an invite to C pending, so the
					// array becomes A, B, C; C's data is requested and its entry is not dropped as
					// stale.
					lobbyIdArray = lobbyIdArray.Concat(new[] {lobbyToJoin}).ToArray();
				}
				foreach (var csteamID in lobbyIdArray)
				{
					SteamMatchmaking.RequestLobbyData(csteamID);
				}
				var removeIDs = new List<CSteamID>();
				// Any known lobby missing from this result loses both its manager component and
				// its row.
				foreach (var id in lobbies.Keys)
				{
					if (!lobbyIdArray.Any(l => l == id))
						removeIDs.Add(id);
				}
				foreach (var remove in removeIDs)
				{
					Destroy(lobbies[remove]);
					lobbies.Remove(remove);
					Destroy(lobbyEntry[remove]);
					lobbyEntry.Remove(remove);
				}
			});
		}

		private void OnLobbyDataUpdate(LobbyDataUpdate_t lobbyData)
		{
			// Non-zero m_bSuccess means the data was retrieved; failed updates are ignored.
			if (lobbyData.m_bSuccess != 0)
			{
				var lobbyID = new CSteamID(lobbyData.m_ulSteamIDLobby);
				var lobbyName = SteamMatchmaking.GetLobbyData(lobbyID, "name");
				var maxPlayers = SteamMatchmaking.GetLobbyMemberLimit(lobbyID);
				var playerCount = SteamMatchmaking.GetNumLobbyMembers(lobbyID);
				GameObject textEntry;
				if (lobbies.ContainsKey(lobbyID))
				{
					textEntry = lobbyEntry[lobbyID];
				}
				else
				{
					var lobby = SteamHelper.Instance.GetLobby(lobbyID);
					lobbies.Add(lobby.LobbyID, lobby);
					textEntry = CreateLobbyText(string.Empty);
					var trigger = textEntry.AddComponent<EventTrigger>();
					var entry = new EventTrigger.Entry {eventID = EventTriggerType.PointerClick};
					// A click highlights this row and clears the highlight on every other row,
					// making it the selection JoinSelectedLobby reads.
					entry.callback.AddListener((bse) =>
					{
						lobbyEntry.Values.ForEach(l => l.GetComponent<Image>().enabled = l == textEntry);
					});
					trigger.triggers.Add(entry);
					lobbyEntry.Add(lobbyID, textEntry);
				}
				var lobbyText = textEntry.GetComponentInChildren<Text>();
				lobbyText.text = string.Format("{0} - Players: {1}/{2}", lobbyName, playerCount, maxPlayers);
				// Rows created or updated while inside a lobby stay hidden.
				if (lobbyState == LobbyState.InLobby)
				{
					textEntry.SetActive(false);
				}
				// Completes a pending invite once the invited lobby's data arrives.
				if (joinLobbyOnRefresh && lobbyToJoin == lobbyID)
				{
					joinLobbyOnRefresh = false;
					currentLobby =
						lobbies.First(l => l.Key == lobbyID).Value;
					currentLobby.JoinLobby();
					FindObjectOfType<MultiplayerClient>().JoinedLobby(currentLobby.LobbyID);
					lobbyState = LobbyState.InLobby;
					TransitionTo(lobbyState);
				}
			}
		}

		private GameObject CreateLobbyText(string text)
		{
			var entry = Instantiate(lobbyTextPrefab);
			var entryText = entry.GetComponentInChildren<Text>();
			entryText.text = text;
			entry.transform.SetParent(lobbyContentParent, false);
			return entry;
		}

		private void CreatePlayerText(string text)
		{
			var entry = Instantiate(lobbyTextPrefab);
			var entryText = entry.GetComponentInChildren<Text>();
			entryText.text = text;
			// Player rows are right-aligned, placed under their own parent and tracked so
			// RefreshPlayerList can remove them.
			entryText.alignment = TextAnchor.MiddleRight;
			entry.transform.SetParent(playerContentParent, false);
		    playerEntries.Add(entry);
		}

		private void chatHandler(string text)
		{
			// Chat rows share the lobby list parent and are tracked so SetupLobbyListUI can
			// destroy them.
			chatEntries.Add(CreateLobbyText(text));
		}

		private void messagesHandler(string text)
		{
			// Rows made here show the text in yellow rich text and are not added to any tracking
			// list, so SetupLobbyListUI does not remove them.
			var entry = Instantiate(lobbyTextPrefab);
			entry.GetComponentInChildren<Text>().text = string.Format("<color=yellow>{0}</color>", text);
			entry.transform.SetParent(lobbyContentParent, false);
		}
	}
}
