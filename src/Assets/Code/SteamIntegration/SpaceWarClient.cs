using Assets.Code.Plants;
using Assets.Code.Tutorial;
using Assets.Code.UI.ClusterController;
using Assets.Code.World;
using Assets.Code.Zones;
using Code.Core.Cores;
using Code.Core.Drivers;
using Code.Core.Events;
using Code.Drivers;
using Code.UI.Background;
using Code.UI.Common;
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
