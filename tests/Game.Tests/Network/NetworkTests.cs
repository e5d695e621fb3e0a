/*
 * Exercises multiplayer in the running player: the prefab editor session hosts as the server, and
 * a join from the menu turns the game into a client that ends on an error panel. Edit and
 * crafting-queue requests travel by RPC and take effect on later frames. The Steam-free lobby
 * browser, lobby chat, the guide achievement and the F8 bandwidth display are also checked. Each
 * test builds its own scene through World and advances time by stepping frames with UnityPlayer,
 * so every assertion made after a request depends on the frames stepped before it.
 */
using System.Linq;
using Assets.Code;
using Assets.Code.Forge;
using Assets.Code.Game;
using Assets.Code.Objects;
using Assets.Code.SteamIntegration;
using Assets.Code.UI;
using Assets.Code.Utility;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Network
{
    /// <summary>
    /// The shared "Player" collection keeps these tests from running in parallel with each other,
    /// since they all drive the same singletons, such as GameManager.Instance and the primary
    /// socket.
    /// </summary>
    [Collection("Player")]
    public class NetworkTests
    {
        [Fact]
        public void GamesHostTheSessionAndAClientWithoutHostGetsTheErrorPanel()
        {
            World.PrefabEditor();
            // The editor scene starts as the server, so the later check that it is not the server
            // proves the join switched the primary socket.
            Assert.True(BeardedManStudios.Network.Networking.PrimarySocket.IsServer);

            // No lobby is listed without Steam: the lobby dialog joins the session's host directly.
            World.Menu();
            World.Click("Multiplayer");
            World.Click("JoinHost");
            // The join leaves the client on its loading panel until the connection fails.
            World.Until(() => GameManager.Instance != null && GameManager.GameMode == GameMode.NetworkClient, "the client's scene");
            Assert.False(BeardedManStudios.Network.Networking.PrimarySocket.IsServer);
            Assert.True(World.Go("Canvas", "LoadingPanel").activeSelf);
            var error = World.Go("Canvas", "ConnectionErrorPanel");
            // At the 0.02 s per frame implied here, 490 frames is 9.8 s and the next 20 bring it
            // to 10.2 s, so the error panel must appear inside that window and not before it.
            UnityPlayer.Frames(490); // 9.8 s
            Assert.False(error.activeSelf);
            UnityPlayer.Frames(20);
            Assert.True(error.activeSelf);
            // After the failed connection the scene is still not marked ready, and the panel's
            // button is the way back to the main menu.
            Assert.False(GameManager.SceneReady);
            World.Click("MainMenuButton");
            World.Until(() => Scenes.LastBuilt == "MainMenuScene", "the main menu");
        }

        [Fact]
        public void EditRequestsChangeBlocksAndPlaceObjectsOnTheServer()
        {
            World.PrefabEditor();
            var helper = NetworkedInstanceHelper.Instance;
            var at = new Coordinate(3, 20, 3);
            var stone = Engine.BlockManager.CreateBlock("Dirt1");
            helper.RequestBlockChange(at, stone.ID);
            UnityPlayer.Frame(); // requests reach the server through their RPC on the next frame
            Assert.Equal(stone.ID, Engine.TerrainEntity[at].ID);

            var prefab = Host.Prefabs.Objects.First();
            // Objects are requested by block ID, so the prefab's name is first mapped to its
            // definition's ID.
            var id = Engine.BlockManager.GetDefinition(prefab.name).BlockID;
            // The count taken here lets the one object added by the request be picked out
            // afterwards.
            var before = Engine.ObjectTracker.TrackedObjects.Count();
            helper.RequestCreateObject(id, new Coordinate(2, 12, -4), -90);
            UnityPlayer.Frame();
            // Removing the first before entries leaves only what was tracked after the request,
            // provided new objects enumerate after old ones. Single fails unless exactly one
            // object was placed.
            var placed = Engine.ObjectTracker.TrackedObjects.Except(Engine.ObjectTracker.TrackedObjects.Take(before)).Single();
            // The object must sit exactly at the requested coordinate; the -90 rotation is not
            // checked.
            Assert.Equal(new Vector3(2, 12, -4), placed.transform.position);
            Assert.StartsWith(prefab.name, placed.name);
        }

        [Fact]
        public void QueueChangesReachEveryPeerThroughTheRpc()
        {
            World.PrefabEditor();
            var bench = new GameObject("Workbench");
            // The component is added while the object is inactive, so Unity defers its Awake until
            // SetActive(true).
            bench.SetActive(false);
            var crafting = bench.AddComponent(Host.Make.T("CraftingManager")); // internal: driven as the crafting dialog does, by reflection
            bench.SetActive(true);
            var type = crafting.GetType();
            // Reads the Queue property by reflection on every call, so it gives the contents
            // current at that moment.
            System.Func<string[]> queue = () => ((System.Collections.Generic.IEnumerable<string>)type.GetProperty("Queue").GetValue(crafting)).ToArray();
            var reported = new System.Collections.Generic.List<string>();
            // Records every OnQueueUpdated notification, so the counts below show one report per
            // queue change.
            type.GetEvent("OnQueueUpdated").AddEventHandler(crafting, new System.Action<string>(reported.Add));
            var item = Host.Prefabs.Objects.First().name;
            type.GetMethod("EnqueueItem").Invoke(crafting, new object[] { item });
            UnityPlayer.Frame(); // the change reaches the server, then every peer, through RPCs on the next frames
            UnityPlayer.Frame();
            Assert.Equal(new[] { item }, queue());
            Assert.Single(reported);
            // GetMethod is given the parameter types to select the DequeueItem that takes one
            // string.
            type.GetMethod("DequeueItem", new[] { typeof(string) }).Invoke(crafting, new object[] { item });
            UnityPlayer.Frame();
            UnityPlayer.Frame();
            Assert.Empty(queue());
            // The dequeue adds the second report; the enqueue gave the first.
            Assert.Equal(2, reported.Count);
        }

        [Fact]
        public void GameBrowserWithoutSteamListsNothingAndJoinsNothing()
        {
            World.Menu();
            World.Click("Multiplayer");
            UnityPlayer.Frame();
            var lobby = World.Go("Canvas", "LobbyDialog");
            // Without Steam the dialog still opens as the game browser, with its join button
            // shown, its back button hidden and no lobbies listed.
            Assert.Equal("Game Browser", lobby.transform.Find("DialogHeading").GetComponent<Text>().text);
            Assert.True(lobby.transform.Find("JoinLobbyButton").gameObject.activeSelf);
            Assert.False(lobby.transform.Find("BackButton").gameObject.activeSelf);
            Assert.Equal(0, lobby.transform.Find("Lobbies").childCount);

            // Refreshing and joining must list nothing and leave the back button hidden, and the
            // final check expects no errors recorded by World.
            World.Click("RefreshLobbiesButton");
            World.Click("JoinLobbyButton");
            Assert.Equal(0, lobby.transform.Find("Lobbies").childCount);
            Assert.False(lobby.transform.Find("BackButton").gameObject.activeSelf);
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void LobbyChatNeedsALobbyCommandsStillRun()
        {
            World.PrefabEditor();
            // Reads the private field that links ChatController to the multiplayer menu. The next
            // check requires it to be the MultiplayerButton's own component.
            var menu = Wiring.Get<Assets.Code.Forge.Basic.MultiplayerInGameMenuForge>(ChatController.Instance, "multiplayerInGameMenuForge");
            var options = World.Go("Canvas", "OptionsPanel");
            Assert.Same(menu, World.Go("Canvas", "MultiplayerButton").GetComponent<Assets.Code.Forge.Basic.MultiplayerInGameMenuForge>());
            // The options panel is shown only around the click and hidden again before the chat is
            // used.
            options.SetActive(true);
            World.Go("Canvas", "MultiplayerButton").SetActive(true); // shown for new and loaded games when Steam runs
            World.Click("MultiplayerButton");
            options.SetActive(false);
            // The click creates no Steam lobby, which is the case the chat must handle here.
            Assert.Null(menu.SteamLobby);
            UnityPlayer.PressKey(KeyCode.Tab);
            UnityPlayer.Frame();
            var input = World.Go("Canvas", "ChatInput").GetComponent<InputField>();
            // A plain message is taken from the field, which clears, but with no lobby it adds no
            // chat entry.
            Ui.Enter(input, "hello friends");
            Assert.Equal("", input.text);
            Assert.Empty(Ui.Texts(World.Go("Canvas", "ChatEntries").transform));
            // A slash command still runs without a lobby, and its result is the only entry.
            Ui.Enter(input, "/idkfa");
            Assert.Equal(new[] { "Cheats Enabled" }, Ui.Texts(World.Go("Canvas", "ChatEntries").transform));
        }

        [Fact]
        public void ReadingTheGuideToTheEndUnlocksTheTutorialAchievementOnce()
        {
            World.Empty();
            var go = new GameObject("Guide");
            // The object stays inactive until the scrollbar field is set, so ReadGuide first runs
            // with its scrollbar in place.
            go.SetActive(false);
            var scrollbar = go.AddComponent<Scrollbar>();
            // At value 1 nothing may unlock; only the move to 0 below unlocks the achievement.
            scrollbar.value = 1f;
            Host.Wiring.Set(go.AddComponent<ReadGuide>(), "scrollbar", scrollbar);
            go.SetActive(true);
            UnityPlayer.Frames(2);
            var stats = SteamHelper.Instance.steamStatsAndAchievements;
            var unlocked = Wiring.Get<System.Collections.Generic.HashSet<SteamStatsAndAchievements.Achievement>>(stats, "unlocked");
            Assert.Empty(unlocked);
            scrollbar.value = 0f;
            UnityPlayer.Frames(2);
            Assert.Equal(new[] { SteamStatsAndAchievements.Achievement.ACH_TUTORIAL_COMPLETED }, unlocked);
            // A second unlock leaves one entry, because unlocked is a HashSet.
            SteamHelper.Instance.UnlockAchievement(SteamStatsAndAchievements.Achievement.ACH_TUTORIAL_COMPLETED);
            Assert.Single(unlocked);
            Assert.Single(Wiring.Get<System.Collections.Generic.HashSet<SteamStatsAndAchievements.Achievement>>(stats, "pending")); // kept for when Steam runs
        }

        [Fact]
        public void F8TogglesTheBandwidthAverages()
        {
            World.PrefabEditor();
            // The monitor is found on the object named "Forge Server" and starts hidden.
            var monitor = GameObject.Find("Forge Server").GetComponent<BandwidthMonitor>();
            Assert.False(Wiring.Get<bool>(monitor, "visible"));
            UnityPlayer.PressKey(KeyCode.F8);
            UnityPlayer.Frame();
            Assert.True(Wiring.Get<bool>(monitor, "visible"));
            // The limit of 510 frames is ten seconds at 50 frames per second plus 10 spare, and
            // both the in and out flags must become true within it.
            Assert.True(World.FastUntil(() => Wiring.Get<bool>(monitor, "enoughSamplesIn") && Wiring.Get<bool>(monitor, "enoughSamplesOut"), 10 * 50 + 10), "ten one-second samples");
            UnityPlayer.PressKey(KeyCode.F8);
            UnityPlayer.Frame();
            Assert.False(Wiring.Get<bool>(monitor, "visible"));
        }
    }
}
