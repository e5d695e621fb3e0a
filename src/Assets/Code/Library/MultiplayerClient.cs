using Assets.Code.Game;
using Assets.Code.SteamIntegration;
using Steamworks;
using UnityEngine;

namespace Assets.Code.Library
{
    /// <summary>
    /// Joins the game hosted behind a Steam lobby: takes the host's addresses from the lobby and loads the world as a network client
    /// </summary>
    public class MultiplayerClient : MonoBehaviour
    {
        public void JoinedLobby(CSteamID lobbyID)
        {
            GameManager.ConnectedLobby = lobbyID;
            GameManager.HostIP = SteamLobbyManager.GetServerIP(lobbyID);
            GameManager.HostLanIP = SteamLobbyManager.GetLanIP(lobbyID);

            FindObjectOfType<LoadGameController>().StartNetworked();
        }
    }
}
