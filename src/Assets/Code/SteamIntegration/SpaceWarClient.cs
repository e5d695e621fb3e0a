/*
 * Declares the internal LobbyState enum, whose two values are LobbyList and InLobby.
 */
using Assets.Code.Plants;
using Assets.Code.Tutorial;
using Assets.Code.World;
using Assets.Code.Zones;
using Newtonsoft.Json;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.SteamIntegration
{
	enum LobbyState
	{
		LobbyList,
		InLobby
	}
}
