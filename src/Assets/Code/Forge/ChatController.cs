/*
 * Runs the in-game chat panel, sending typed lines to a Steam lobby chat and showing incoming
 * lobby messages. It also works as a slash-command console for cheats. Start hooks the input
 * field's end-edit event to ChatEntered. Lines starting with '/' go to OnCommandEntry, and other
 * text goes to the lobby. Each change to the lobby's chat collection calls OnChatUpdated, which
 * shows the newest entry. Apart from /idkfa, which toggles cheatsActivated, every recognised
 * command does nothing while cheats are off. The debug, instant, freeze and cheat flags set here
 * are exposed through read-only properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Animals;
using Assets.Code.Attributes;
using Assets.Code.BlockData;
using Assets.Code.Forge;
using Assets.Code.Forge.Basic;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.SteamIntegration;
using Assets.Code.UI;
using Assets.Code.Utility;
using Assets.Code.World;
using Code.Forge;
using Code.Relationships;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using Item = Assets.Code.Utility.Item;

namespace Assets.Code.Forge
{

    public class ChatController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently awakened ChatController is the one the static
        /// Instance property returns.
        /// </summary>
        static ChatController instance;

        [Header("Setup")]
        [SerializeField]
        GameObject chatEntryPrefab;
        [SerializeField]
        Transform chatEntryParent;
        [SerializeField]
        MultiplayerInGameMenuForge multiplayerInGameMenuForge;
        [SerializeField]
        InputField chatInput;

        /// <summary>
        /// Stays null until Start finds the client's lobby or the host's OnLobbyCreated callback
        /// fires. Until then ChatEntered silently drops ordinary chat text.
        /// </summary>
        SteamLobbyManager steamLobby;
        [SerializeField]
        GameObject chatPanel;

        [Header("AudioClips")]
        [SerializeField]
        AudioClip informationalClip;
        [SerializeField]
        AudioClip warningClip;
        [SerializeField]
        AudioClip criticalClip;

        /// <summary>
        /// Toggled only by /idkfa, and checked by every other command branch in OnCommandEntry
        /// before it runs.
        /// </summary>
        bool cheatsActivated = false;

        public static ChatController Instance
        {
            get
            {
                return instance;
            }
        }

        public bool CheatsActive
        {
            get
            {
                return cheatsActivated;
            }
        }

        [SerializeField]
        RtsVoxelCamera rtsVoxelCamera;
        [SerializeField]
        RtsVoxelCameraKeys rtsVoxelCameraKeys;
        [SerializeField]
        RtsVoxelCameraMouse rtsVoxelCameraMouse;
        [SerializeField]
        GhostFreeRoamCamera ghostFreeRoamCamera;

        /// <summary>
        /// These four flags are flipped by cheat commands and only published through properties;
        /// nothing in this class acts on them directly.
        /// </summary>
        private bool debugMode;
        private bool instantMode;
        private bool frozenKin;
        private bool frozenAnimals;

        void Awake()
        {
            instance = this;
        }

        void Start()
        {
            // Unity's onEndEdit fires on submit and also when the field loses focus, so
            // ChatEntered can run without the player pressing enter.
            chatInput.onEndEdit.AddListener(ChatEntered);
            // A network client joins an existing lobby by its stored ID. Any other mode waits for
            // the in-game menu to create a lobby before subscribing to its chat.
            if (GameManager.GameMode == GameMode.NetworkClient)
            {
                if (SteamManager.Initialized)
                {
                    steamLobby = SteamHelper.Instance.GetLobby(GameManager.ConnectedLobby);
                    steamLobby.Chat.CollectionChanged += OnChatUpdated;
                }
            }
            else
            {
                // The host cannot subscribe in Start because the lobby does not exist yet, so
                // subscription is deferred to this callback.
                multiplayerInGameMenuForge.OnLobbyCreated += () =>
                {
                    Debug.Log("LobbyReady");
                    steamLobby = multiplayerInGameMenuForge.SteamLobby;
                    steamLobby.Chat.CollectionChanged += OnChatUpdated;
                };
            }
            // Clears any chat entries left in the scene so the log starts empty.
            chatEntryParent.gameObject.DestroyChildren();
            chatInput.text = string.Empty;
        }

        void ChatEntered(string text)
        {
            // The field is cleared before the empty check, so even a blank submit resets it.
            chatInput.text = string.Empty;

            if (text.Length == 0)
                return;

            // Sent messages are not shown locally here. They appear when the lobby's chat
            // collection changes and OnChatUpdated fires.
            if (text[0] == '/')
                OnCommandEntry(text);
            else if (steamLobby != null)
                steamLobby.SendChatMessage(text);

            // Reselecting keeps keyboard focus in the field so the next line can be typed straight
            // away.
            chatInput.Select();
        }

        void OnChatUpdated()
        {
            // Only the last entry is shown, so each change notification is treated as exactly one
            // new message.
            DisplayMessage(steamLobby.Chat.Last(), MessageImportance.Informational);
        }

        /// <summary>
        /// Wraps the text in a colour tag and plays the clip for its importance. For example,
        /// Warning with "Low food" becomes "&lt;color=yellow&gt;Low food&lt;/color&gt;" and plays
        /// warningClip. The private overload does neither.
        /// </summary>
        public void DisplayMessage(MessageImportance importance, string text)
        {
            string colourTag = GetColourTag(importance);
            string s = colourTag + text + "</color>";
            DisplayMessage(s, importance);
            Engine.UIAudioSource.PlayOneShot(GetAudioClip(importance));
        }

        /// <summary>
        /// Relationship and any unlisted importance share the informational clip, so only Warning
        /// and Critical sound different.
        /// </summary>
        AudioClip GetAudioClip(MessageImportance importance)
        {
            switch (importance)
            {
                case MessageImportance.Informational:
                    return informationalClip;
                case MessageImportance.Warning:
                    return warningClip;
                case MessageImportance.Critical:
                    return criticalClip;
                case MessageImportance.Relationship:
                    return informationalClip;
                default:
                    return informationalClip;
            }
        }

        /// <summary>
        /// Returns an opening rich-text tag only; the caller must append "&lt;/color&gt;" to close
        /// it.
        /// </summary>
        static string GetColourTag(MessageImportance importance)
        {
            switch (importance)
            {
                case MessageImportance.Informational:
                    return "<color=white>";
                case MessageImportance.Warning:
                    return "<color=yellow>";
                case MessageImportance.Critical:
                    return "<color=red>";
                case MessageImportance.Relationship:
                    return "<color=#D91793FF>";
                default:
                    return "<color=white>";
            }
        }

        /// <summary>
        /// Adds a new entry prefab under the chat parent and mirrors the same text to the status
        /// message manager. Command feedback goes through this overload, so it has no colour tag
        /// and no sound.
        /// </summary>
        void DisplayMessage(string text, MessageImportance importance = MessageImportance.Informational)
        {
            var obj =
                Instantiate(chatEntryPrefab);
            obj.transform.SetParent(chatEntryParent, false);
            obj.GetComponentInChildren<Text>().text = text;
            StatusMessageManager.Instance.DisplayMessage(text, importance);
        }

        public bool DebugMode
        {
            get { return debugMode; }
        }

        public bool InstantMode
        {
            get { return instantMode; }
        }

        public bool FrozenKin
        {
            get { return frozenKin; }
        }

        public bool FrozenAnimals
        {
            get { return frozenAnimals; }
        }

        /// <summary>
        /// Splits on single spaces, so "/give 5 Stone" gives ["/give","5","Stone"], while doubled
        /// spaces produce empty arguments. Command names match case-sensitively, and unrecognised
        /// ones are echoed back as plain text. The panel is hidden, camera keys re-enabled and
        /// status messages shown after every command, including ones skipped because cheats are
        /// off.
        /// </summary>
        void OnCommandEntry(string command)
        {
            if (command.Length == 0)
                return;
            var args = command.Split(' ');
            switch (args[0])
            {
                case "/idkfa":
                    cheatsActivated = !cheatsActivated;
                    DisplayMessage("Cheats " + (cheatsActivated ? "Enabled" : "Disabled"));
                    break;
                case "/give":
                    if (cheatsActivated)
                        ExecuteGive(args);
                    break;
                case "/take":
                    if (cheatsActivated)
                        ExecuteTake(args);
                    break;
                case "/delete":
                    if (cheatsActivated)
                        ExecuteDelete(args);
                    break;
                case "/debug":
                    if (cheatsActivated)
                        ExecuteDebug();
                    break;
                case "/cheatitems":
                    if (cheatsActivated)
                        ExecuteCheatItems();
                    break;
                case "/instant":
                    if (cheatsActivated)
                        ExecuteInstantBuild();
                    break;
                case "/freezekin":
                    if (cheatsActivated)
                        ExecuteFreezeKin();
                    break;
                case "/freezeanimals":
                    if (cheatsActivated)
                        ExecuteFreezeAnimals();
                    break;
                case "/resetsteamstats":
                    if (cheatsActivated)
                        ExecuteResetSteamStats();
                    break;
                case "/settime":
                    if (cheatsActivated)
                        ExecuteSetTime(args);
                    break;
                case "/forcerelations":
                    if (cheatsActivated)
                        ExecuteForceRelations();
                    break;
                case "/dostork":
                    if (cheatsActivated)
                        ExecuteDoStork();
                    break;
                case "/weather":
                    if (cheatsActivated)
                        ExecuteWeatherChange(args);
                    break;
                case "/unlockall":
                    if (cheatsActivated)
                        ExecuteUnlockAllResearch();
                    break;
                case "/spawnpredator":
                    if (cheatsActivated)
                        ExecuteSpawnPredator();
                    break;
                case "/inflict":
                    if (cheatsActivated)
                        ExecuteInflict();
                    break;
                default:
                    DisplayMessage(command);
                    break;
            }
            chatPanel.SetActive(false);
            FindObjectOfType<RtsVoxelCameraKeys>().enabled = true;
            StatusMessageManager.Instance.gameObject.SetActive(true);
        }

        /// <summary>
        /// Inflicts the named disease on whichever kin comes first in KinInfo.AllKinInfo.
        /// </summary>
        void ExecuteInflict()
        {
            var firstKinGameObject = KinInfo.AllKinInfo.First();
            firstKinGameObject.Disease.InflictDisease("CommonCold");
        }

        void ExecuteSpawnPredator()
        {
            FindObjectOfType<PredatorSpawner>().DebugSpawn();
            DisplayMessage("Spawned a Predator");
        }

        void ExecuteUnlockAllResearch()
        {
            ResearchTree.Instance.UnlockAllCheat();
        }

        /// <summary>
        /// Expects exactly one argument after the command. The catch handles any exception thrown
        /// while parsing or applying the weather and shows the same usage text.
        /// </summary>
        void ExecuteWeatherChange(string[] args)
        {
            if (args.Length != 2)
            {
                DisplayMessage("Invalid weather arguments. /weather [Sunny/Overcast/Foggy/LightRain/HeavyRain]");
                return;
            }
            try
            {
                var weather = HelperMethods.EnumParse<WeatherType>(args[1]);
                FindObjectOfType<Weather>().DebugSetWeather(weather);
                DisplayMessage("Weather changed to " + weather);
            }
            catch
            {
                DisplayMessage("Invalid weather arguments. /weather [Sunny/Overcast/Foggy/LightRain/HeavyRain]");
            }
        }

        /// <summary>
        /// Runs up to 50 partner-finding passes over all kin. It stops as soon as at least one kin
        /// has a non-null partner, not when all of them do.
        /// </summary>
        void ExecuteForceRelations()
        {
            DisplayMessage("Forcing kin relationships");
            for (int i = 0; i < 50; i++)
            {
                KinInfo.AllKin.ForEach(k => k.GetComponent<KinInfo>().DebugFindPartner());

                if (KinInfo.AllKin.Any(p => p.GetComponent<KinInfo>().Partner != null))
                    break;
            }
        }

        void ExecuteDoStork()
        {
            DisplayMessage("Doing stork");
            FindObjectOfType<StorkManager>().DebugStorkNow();
        }

        /// <summary>
        /// A wrong argument count or a non-integer hour is ignored without any message. The hour is
        /// passed to the sky cycle without a range check.
        /// </summary>
        void ExecuteSetTime(string[] args)
        {
            if (args.Length != 2)
            {
                return;
            }
            int hour;
            if (int.TryParse(args[1], out hour))
            {
                DisplayMessage("Set time of day to " + hour);
                FindObjectOfType<TOD_Sky>().Cycle.Hour = hour;
            }
        }

        /// <summary>
        /// Passing true to ResetAllStats also clears achievements. RequestCurrentStats then asks
        /// Steam to refresh the local copy.
        /// </summary>
        void ExecuteResetSteamStats()
        {
            DisplayMessage("Reseting steam achievements");
            SteamUserStats.ResetAllStats(true);
            SteamUserStats.RequestCurrentStats();
        }

        void ExecuteFreezeAnimals()
        {
            frozenAnimals = !frozenAnimals;
            // Produces "animals frozen" or "animals unfrozen" depending on the new state.
            DisplayMessage("animals " + (frozenAnimals ? string.Empty : "un") + "frozen");
        }

        void ExecuteFreezeKin()
        {
            frozenKin = !frozenKin;
            DisplayMessage("Kin " + (frozenKin ? string.Empty : "un") + "frozen");
        }

        /// <summary>
        /// Unlike the other toggles, this one displays no confirmation message.
        /// </summary>
        void ExecuteInstantBuild()
        {
            instantMode = !instantMode;
        }

        /// <summary>
        /// The coroutine is started on the global inventory's component, so it runs on that object
        /// rather than on this controller.
        /// </summary>
        void ExecuteCheatItems()
        {
            if (GameManager.GameMode != GameMode.PrefabEditor)
                DisplayMessage("Adding cheat items");

            Engine.GlobalInventory.StartCoroutine(AddItems());
        }

        /// <summary>
        /// Adds 100 of each qualifying definition. Blocks must be in the terrain's included
        /// categories, only "Grass1" is kept from the Grass category, and constructables or items
        /// whose prefab has ObjectDetails marked not placeable are skipped. Outside the prefab
        /// editor it yields one frame after each addition, spreading the work over frames. In the
        /// prefab editor it never yields, so everything is added in one pass.
        /// </summary>
        IEnumerator AddItems()
        {
            foreach (var block in Engine.BlockManager)
            {
                if (block.ItemType.In(ItemType.Block, ItemType.Constructable, ItemType.Item, ItemType.Seed))
                {
                    if (block.ItemType == ItemType.Block && !Engine.TerrainEntity.includedCategories.Contains(block.Category))
                        continue;
                    if (block.Category == "Grass" && block.Name != "Grass1")
                        continue;
                    if (block.ItemType == ItemType.Constructable || block.ItemType == ItemType.Item)
                    {
                        GameObject gameObjectPrefab = Engine.ObjectManager.GetPrefab(new Block(block.BlockID));
                        if (gameObjectPrefab != null)
                        {
                            ObjectDetails details = gameObjectPrefab.GetComponent<ObjectDetails>();
                            if (details != null && !details.IsPlaceable)
                                continue;
                        }
                    }
                    Engine.GlobalInventory.AddToInventory(block.BlockID, 100);
                    if (GameManager.GameMode != GameMode.PrefabEditor)
                        yield return null;
                }
            }
        }

        /// <summary>
        /// Turning debug on disables all three RTS camera components and enables the free-roam
        /// camera; turning it off reverses this.
        /// </summary>
        void ExecuteDebug()
        {
            debugMode = !debugMode;
            DisplayMessage("Debug mode " + (debugMode ? "Enabled" : "Disabled"));

            rtsVoxelCamera.enabled = !debugMode;
            rtsVoxelCameraKeys.enabled = !debugMode;
            rtsVoxelCameraMouse.enabled = !debugMode;
            ghostFreeRoamCamera.enabled = debugMode;
        }

        /// <summary>
        /// With no argument, it destroys the current selection and replaces it with an empty array,
        /// so the selection no longer holds destroyed objects. With one argument, it destroys every
        /// object carrying that tag. Any other argument count does nothing.
        /// </summary>
        void ExecuteDelete(string[] args)
        {
            if (args.Length == 1 && Controls.Instance.selectedGameObjects.Length > 0)
            {
                DisplayMessage("Deleted " + string.Join(", ",
                    Controls.Instance.selectedGameObjects.Select(s => s.name).ToArray()));
                Controls.Instance.selectedGameObjects.ForEach(Destroy);
                Controls.Instance.selectedGameObjects = new GameObject[] { };
            }
            else if (args.Length == 2)
            {
                GameObject[] go = GameObject.FindGameObjectsWithTag(args[1]);
                go.ForEach(Destroy);
            }
        }

        /// <summary>
        /// The count is args[1], and every later word is rejoined into the name. For example,
        /// "/give 10 Oak Log" gives count 10 and name "Oak Log". A category name picks one random
        /// definition from that category. An unparsable count or an unknown name returns without a
        /// message.
        /// </summary>
        void ExecuteGive(string[] args)
        {
            if (args.Length < 3)
                return;

            string blockName = string.Join(" ", args, 2, args.Length - 2);
            int count;
            if (!int.TryParse(args[1], out count))
                return;
            string name;
            if (Engine.BlockManager.IsCategory(blockName, true))
            {
                var definitionsOfCategory = Engine.BlockManager.GetBlocksOfCategory(blockName, true);
                int random = HelperMethods.Random.Next(definitionsOfCategory.Length);
                name = definitionsOfCategory[random].Name;
            }
            else if (Engine.BlockManager.IsBlockDefinition(blockName, true))
            {
                var definition = Engine.BlockManager.TryGetDefinition(blockName, true);
                if (definition == null)
                    return;
                name = definition.Name;
            }
            else
                return;
            // Looks the definition up again by its resolved name to get the friendly name shown to
            // the player.
            DisplayMessage("Gave " + count + " " + Engine.BlockManager.GetDefinition(name, false).FriendlyName);

            Engine.GlobalInventory.AddToInventory(Engine.BlockManager.CreateBlock(name), count);
        }

        /// <summary>
        /// Uses the same name and count parsing as ExecuteGive, including random choice within a
        /// category, but removes items instead of adding them.
        /// </summary>
        void ExecuteTake(string[] args)
        {
            if (args.Length < 3)
                return;

            string blockName = string.Join(" ", args, 2, args.Length - 2);
            int count;
            if (!int.TryParse(args[1], out count))
                return;
            string name;
            if (Engine.BlockManager.IsCategory(blockName, true))
            {
                var definitionsOfCategory = Engine.BlockManager.GetBlocksOfCategory(blockName, true);
                int random = HelperMethods.Random.Next(definitionsOfCategory.Length);
                name = definitionsOfCategory[random].Name;
            }
            else if (Engine.BlockManager.IsBlockDefinition(blockName, true))
            {
                var definition = Engine.BlockManager.TryGetDefinition(blockName, true);
                if (definition == null)
                    return;
                name = definition.Name;
            }
            else
                return;
            DisplayMessage("Removed " + count + " " + Engine.BlockManager.GetDefinition(name, false).FriendlyName);

            Engine.GlobalInventory.RemoveItem(new Item(Engine.BlockManager.CreateBlock(name), count));
        }

        /// <summary>
        /// Gives other code in the assembly a way to add cheat items without going through the chat
        /// command or its cheatsActivated check.
        /// </summary>
        internal void DoCheatItems()
        {
            ExecuteCheatItems();
        }
    }

}
