using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Assets.Code.SteamIntegration;
using Steamworks;
using UnityEngine;

namespace Assets.Code.Forge.Basic
{
    /// <summary>
    /// In-game multiplayer menu: opens the running game to Steam friends through a lobby that carries this server's address
    /// </summary>
    public class MultiplayerInGameMenuForge : MonoBehaviour
    {
        [SerializeField]
        private int maxPlayers = 4;

        [SerializeField]
        private ELobbyType lobbyType = ELobbyType.k_ELobbyTypeFriendsOnly;

        /// <summary>
        /// Raised when the lobby for this game has been made
        /// </summary>
        public event Action OnLobbyCreated;

        /// <summary>
        /// The lobby of this game (null until made)
        /// </summary>
        public SteamLobbyManager SteamLobby { get; private set; }

        /// <summary>
        /// Creates the Steam lobby of this game (multiplayer button)
        /// </summary>
        public void CreateLobby()
        {
            if (SteamLobby != null || !SteamManager.Initialized)
                return;

            var ip = GetLocalIP();
            var name = string.Format("{0}'s world", SteamHelper.Instance.GetSteamPlayerName());
            SteamLobby = SteamHelper.Instance.CreateNewLobby(lobbyType, name, maxPlayers, ip, ip);

            if (OnLobbyCreated != null)
                OnLobbyCreated();
        }

        private static string GetLocalIP()
        {
            var address = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return address != null ? address.ToString() : "127.0.0.1";
        }
    }
}
