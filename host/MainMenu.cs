using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// "MainMenuScene": the menu (MainMenuManager with its change log), the buttons of LoadGameController
    /// (New, Load, PrefabEditor, Multiplayer, Options, Quit), the load dialog, the Steam lobby browser and welcome, the options.
    /// </summary>
    public static class MainMenu
    {
        public static void Build()
        {
            var scene = new Make();
            var canvas = scene.Root("Canvas");
            canvas.AddComponent<RectTransform>();
            canvas.AddComponent<Canvas>();

            var menu = Make.Child(canvas, "MainMenu");
            var changeLog = Make.Child(menu, "ChangeLog");
            Make.Text(changeLog, "ChangeLogText");
            Make.Child(changeLog, "Scrollbar").AddComponent<Scrollbar>();
            var devBuild = Make.Text(menu, "DevBuildText");
            var loading = Make.Hidden(canvas, "SceneLoadingImage");
            var progress = Make.Slider(loading, "Progress");
            var manager = menu.AddComponent(Make.T("MainMenuManager"));
            Wiring.Set(manager, "sceneLoadingImage", loading);
            Wiring.Set(manager, "progress", progress);
            Wiring.Set(manager, "devBuildText", devBuild);

            var controllerGo = scene.Root("LoadGameController", "LoadGameController");
            var controller = Make.Get(controllerGo, "LoadGameController");
            Wiring.Set(controller, "progressBar", progress);
            Wiring.Set(controller, "loadingSplash", loading);

            var load = Scenes.SaveDialog(canvas, "LoadDialog", true, controller, menu);

            var lobby = Make.Hidden(canvas, "LobbyDialog");
            var heading = Make.Text(lobby, "DialogHeading");
            var lobbyController = lobby.AddComponent(Make.T("SteamLobbyController"));
            Make.Add(lobby, "MultiplayerClient"); // the browser hands it the lobby it joined
            Wiring.Set(lobbyController, "dialogHeadingText", heading);
            Wiring.Set(lobbyController, "lobbyTextPrefab", Prefabs.Row);
            Wiring.Set(lobbyController, "lobbyContentParent", Make.Child(lobby, "Lobbies").transform);
            Wiring.Set(lobbyController, "playerContentParent", Make.Child(lobby, "Players").transform);
            Wiring.Set(lobbyController, "chatInputField", Make.Input(lobby, "ChatInput"));
            foreach (var button in new[] { "joinLobbyButton", "refreshLobbiesButton", "backButton", "inviteButton" })
                Wiring.Set(lobbyController, button, Make.Button(lobby, char.ToUpper(button[0]) + button.Substring(1)));

            // The menu's main camera with the effects the video and display tabs set, and the Engine that names it (no world).
            var camera = scene.Root("Main Camera", "Antialiasing", "SMAA", "SSAOPro", "VignetteAndChromaticAberration", "BrightnessContrastGamma");
            camera.tag = "MainCamera";
            Wiring.Set(Make.Get(scene.Root("Engine", "Engine"), "Engine"), "mainCamera", camera.AddComponent<Camera>());
            // graded as stored, as GameManager.ApplyDisplaySettings grades a game's camera (the menu has no GameManager)
            foreach (var setting in new[] { "Brightness", "Contrast", "Gamma" })
                if (PlayerPrefs.HasKey(setting.ToLower())) Wiring.Set(Make.Get(camera, "BrightnessContrastGamma"), setting, PlayerPrefs.GetFloat(setting.ToLower()));
            var options = Scenes.Options(canvas, null, camera);
            Wiring.Set(Make.Get(options.transform.Find("VideoPanel").gameObject, "VideoController"), "inGame", false);
            options.transform.Find("Back").GetComponent<Button>().onClick.AddListener(() => options.SetActive(false));

            var buttons = Make.Child(menu, "Buttons");
            Make.Button(buttons, "New", () => Make.Call(controller, "StartNew"));
            Make.Button(buttons, "Load", () => load.SetActive(true));
            Make.Button(buttons, "PrefabEditor", () => Make.Call(controller, "StartPrefabEditor"));
            Make.Button(buttons, "Multiplayer", () => lobby.SetActive(true));
            // joining the host the session names (GameManager.HostIP), as a lobby joined in the browser does
            Make.Button(lobby, "JoinHost", () => Make.Call(controller, "StartNetworked"));
            Make.Button(buttons, "Options", () => options.SetActive(true));
            Make.Button(buttons, "Quit", () => Make.Call(manager, "Quit"));
            // The tutorial entry: what it teaches, and its start button (a new game that runs the tutorial, GameManager.TutorialToActivate).
            var tutorial = Make.Hidden(canvas, "TutorialEntry");
            Make.Text(tutorial, "TutorialText", "Learn to lead your Kin: select one, move it, open its profile and place a bed.");
            Make.Button(tutorial, "StartTutorial", () => { Assets.Code.Game.GameManager.TutorialToActivate = "Tutorial"; Make.Call(controller, "StartNew"); });
            Make.Button(tutorial, "TutorialBack", () => tutorial.SetActive(false));
            Make.Button(buttons, "Tutorial", () => tutorial.SetActive(true));

            var steam = scene.Root("SteamMainMenu");
            var welcome = Make.Text(steam, "WelcomeText");
            Wiring.Set(steam.AddComponent(Make.T("SteamMainMenu")), "steamPersonaNameText", welcome);

            scene.Activate();
            // the mixers hold the stored volumes, as GameManager.ApplyAudioPrefs sets a game's (the menu has no GameManager)
            var audio = Make.Get(options.transform.Find("AudioPanel").gameObject, "AudioController");
            foreach (var volume in new[] { "master", "music", "sfx", "ui" })
                if (PlayerPrefs.HasKey(volume + "Volume"))
                    Wiring.Get<UnityEngine.Audio.AudioMixerGroup>(audio, volume + "Mixer").audioMixer.SetFloat(volume + "Volume", PlayerPrefs.GetFloat(volume + "Volume"));
            // The menu has no minimap: the field is left empty in the scene (SettingsController checks for it).
            Wiring.Set(Make.Get(options.transform.Find("SettingsPanel").gameObject, "SettingsController"), "minimap", null);
        }
    }
}
