using System;
using System.Collections;
using System.Linq;
using Assets.Code.Game;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>Builds the scenes the game loads by name, from the game's own classes.</summary>
    public static class Scenes
    {
        public static string LastBuilt;

        public static void Build(string name)
        {
            LastBuilt = name;
            try
            {
                Wiring.Shared.Clear();
                Prefabs.Register();
                if (name == "MainMenuScene") MainMenu.Build();
                else if (name == "MainScene") MainScene.Build();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            Debug.Log("Scene loaded: " + name);
        }

        /// <summary>The splash scene: GameInit and SplashController; the splash ends after its animation.</summary>
        public static void BuildSplash()
        {
            LastBuilt = "Splash";
            var splash = new GameObject("Splash");
            var controller = splash.AddComponent<SplashController>();
            var init = splash.AddComponent<GameInit>();
            Wiring.Set(init, "splashController", controller);
            splash.AddComponent<SplashAnimation>().controller = controller;
        }

        /// <summary>
        /// The save/load dialog of both scenes (SaveGameDialog): a name field, the list of saves (one entry a save, click
        /// its name to pick it), the save/load button, and the overwrite, delete and version dialogs it opens.
        /// </summary>
        public static GameObject SaveDialog(GameObject parent, string name, bool load, Component loadGameController, GameObject parentDialog)
        {
            var dialog = Make.Hidden(parent, name);
            var input = Make.Input(dialog, "SaveNameInput");
            var saves = Make.Child(dialog, "ExistingSaves");
            var info = Make.Text(dialog, "SaveInfoText");
            Make.Child(dialog, "Thumbnail").AddComponent<RawImage>();
            var button = Make.Button(dialog, load ? "LoadGameButton" : "SaveGameButton");
            Make.Button(dialog, "CloseButton", () => dialog.SetActive(false));
            var overwrite = Make.Hidden(dialog, "OverwriteDialog");
            Make.Button(overwrite, "YesButton");
            Make.Button(overwrite, "NoButton", () => overwrite.SetActive(false));
            var delete = Make.Hidden(dialog, "DeleteConfirmDialog");
            Make.Button(delete, "OKButton");
            Make.Button(delete, "CancelButton");
            var progress = Make.Slider(dialog, "ProgressBar");
            progress.gameObject.SetActive(false);

            var component = Make.T("SaveGameDialog");
            var sgd = dialog.AddComponent(component);
            Wiring.Set(sgd, "DialogMode", Enum.Parse(component.GetNestedType("SaveDialogMode"), load ? "Load" : "Save"));
            Wiring.Set(sgd, "saveEntryPrefab", Prefabs.SaveEntry);
            Wiring.Set(sgd, "deleteConfirmDialog", delete);
            Wiring.Set(sgd, "existingSavesParent", saves.transform);
            Wiring.Set(sgd, "placeholderText", input.transform.Find("Placeholder").GetComponent<Text>());
            Wiring.Set(sgd, "inputText", input.transform.Find("Text").GetComponent<Text>());
            Wiring.Set(sgd, "saveInfoText", info);
            Wiring.Set(sgd, "saveGameButton", button);
            Wiring.Set(sgd, "overwriteDialog", overwrite);
            Wiring.Set(sgd, "parentDialog", parentDialog);
            Wiring.Set(sgd, "versionMismatchDialogPrefab", Prefabs.OkCancelDialog);
            Wiring.Set(sgd, "loadGame", loadGameController);
            Wiring.Set(sgd, "progressBar", progress);
            return dialog;
        }

        /// <summary>
        /// The options panel of both scenes: the tab controllers for video, audio, display and game settings; the video
        /// tab switches the main camera's effects, the display tab grades it.
        /// </summary>
        public static GameObject Options(GameObject parent, Action back, GameObject mainCamera)
        {
            var options = Make.Hidden(parent, "OptionsPanel");
            var tabs = new[] { "Video", "Audio", "Display", "Settings" };
            var launcher = Make.Child(options, "Tabs", "OptionsController");
            foreach (var tab in tabs)
            {
                var panel = Make.Hidden(options, tab + "Panel", tab + "Controller");
                Make.Button(options, tab, () => Make.Call(Get(launcher, "OptionsController"), "Launch", panel));
            }
            // the tab shown first (the options panel opens on it, so Back stores what it shows)
            Wiring.Set(Get(launcher, "OptionsController"), "currentActive", options.transform.Find("VideoPanel").gameObject);
            var settings = options.transform.Find("SettingsPanel").gameObject;
            var sc = Get(settings, "SettingsController");
            foreach (var slider in new[] { "autoSaveSlider", "mouseSensitivity" }) Wiring.Set(sc, slider, Make.Slider(settings, slider));
            Wiring.Get<Slider>(sc, "autoSaveSlider").maxValue = 60; // minutes
            Wiring.Set(sc, "minimapDropdown", Dropdown(settings, "Minimap", "Off", "Small", "Medium", "Large"));
            Wiring.Set(sc, "screenEdgeToggle", Make.Toggle(settings, "ScreenEdge"));
            Wiring.Set(sc, "kinSpawnToggle", Make.Toggle(settings, "KinSpawn"));
            // The audio and display tabs' sliders, and the video tab's tick boxes and sliders.
            var audio = options.transform.Find("AudioPanel").gameObject;
            foreach (var slider in new[] { "masterVolume", "musicVolume", "sfxVolume", "uiVolume" }) Wiring.Set(Get(audio, "AudioController"), slider, Make.Slider(audio, Capital(slider)));
            foreach (var slider in audio.GetComponentsInChildren<Slider>(true))
            {
                // the mixer's decibels
                slider.minValue = -80;
                slider.maxValue = 0;
            }
            var display = options.transform.Find("DisplayPanel").gameObject;
            foreach (var slider in new[] { "brightness", "contrast", "gamma" }) Wiring.Set(Get(display, "DisplayController"), slider + "Slider", Make.Slider(display, Capital(slider)));
            Wiring.Set(Get(display, "DisplayController"), "settings", Make.Get(mainCamera, "BrightnessContrastGamma"));
            Make.Button(display, "ResetDefaults", () => Make.Call(Get(display, "DisplayController"), "ResetDefeaults"));
            // The video tab's lists, as the scene's dropdowns hold them.
            var video = options.transform.Find("VideoPanel").gameObject;
            var vc = Get(video, "VideoController");
            Wiring.Set(vc, "shadows", Dropdown(video, "Shadows", "Off", "Low", "Medium", "High"));
            Wiring.Set(vc, "antiAliasing", Dropdown(video, "AntiAliasing", "Off", "FXAA", "SMAA"));
            Wiring.Set(vc, "ssao", Dropdown(video, "SSAO", "Off", "Very Low", "Low", "Medium", "High", "Ultra"));
            Wiring.Set(vc, "quality", Dropdown(video, "Quality", QualitySettings.names));
            Wiring.Set(vc, "particles", Dropdown(video, "Particles", "Off", "Reduced", "Full"));
            foreach (var toggle in new[] { "fullscreen", "vsync", "vignette", "chromaticAberration" }) Wiring.Set(vc, toggle, Make.Toggle(video, Capital(toggle)));
            foreach (var slider in new[] { "drawDistance", "objectDistance" }) Wiring.Set(vc, slider, Make.Slider(video, Capital(slider)));
            // The scene's starting values, shown where nothing is stored: the game's defaults (VideoController.GetShadows, GetParticles;
            // GameManager's object distance) and the camera's draw distance.
            Wiring.Get<Dropdown>(vc, "shadows").value = 3;
            Wiring.Get<Dropdown>(vc, "particles").value = 2;
            var far = mainCamera.GetComponent<Camera>().farClipPlane;
            Wiring.Get<Slider>(vc, "drawDistance").value = (far - 144) / 880f;
            Wiring.Get<Slider>(vc, "objectDistance").value = 256 / far;
            var resolution = Dropdown(video, "Resolution");
            Make.Text(resolution.gameObject, "Label");
            Wiring.Set(vc, "resolution", resolution);
            Wiring.Set(vc, "populateDropdownWithResolutions", resolution.gameObject.AddComponent(Make.T("PopulateDropdownWithResolutions")));
            foreach (var effect in new[] { "fxaa Antialiasing", "smaa SMAA", "ssaoPro SSAOPro", "vignetteAndChromaticAberration VignetteAndChromaticAberration" }.Select(p => p.Split(' ')))
                Wiring.Set(vc, effect[0], Make.Get(mainCamera, effect[1]));
            // Back applies the video, audio and display tabs (the settings tab saves when it closes).
            Make.Button(options, "Back", () =>
            {
                foreach (var tab in new[] { "Video", "Audio", "Display" })
                    Make.Call(Get(options.transform.Find(tab + "Panel").gameObject, tab + "Controller"), "SaveSettings");
                if (back != null) back();
            });
            return options;
        }

        static string Capital(string name)
        {
            return char.ToUpper(name[0]) + name.Substring(1);
        }

        static Dropdown Dropdown(GameObject parent, string name, params string[] options)
        {
            var dropdown = Make.Child(parent, name).AddComponent<Dropdown>();
            foreach (var option in options) dropdown.options.Add(new Dropdown.OptionData(option));
            return dropdown;
        }

        static Component Get(GameObject go, string type)
        {
            return Make.Get(go, type);
        }
    }

    /// <summary>The splash scene's animation: when it ends it calls SplashFinished, as the scene does in the editor.</summary>
    public class SplashAnimation : MonoBehaviour
    {
        public SplashController controller;

        private IEnumerator Start()
        {
            yield return new WaitForSeconds(Boot.SplashSeconds);
            controller.SplashFinished();
        }
    }
}
