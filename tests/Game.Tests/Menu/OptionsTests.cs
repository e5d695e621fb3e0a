using System.Diagnostics;
using Assets.Code.Game;
using Assets.Code.UI;
using Assets.Code.Utility;
using Colorful;
using Host;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using UnityStandardAssets.ImageEffects;
using Xunit;

namespace Game.Tests.Menu
{
    [Collection("Player")]
    public class OptionsTests
    {
        /// <summary>Opens the in-game options (menu button, then Options) on the given tab; returns the tab's controller.</summary>
        static Component Open(string tab)
        {
            World.Click("Menu");
            World.Click("OptionsButton");
            World.Click(tab);
            // The controller is found on the panel by its type name: "Video" gives VideoController
            // on VideoPanel.
            return Make.Get(World.Go("Canvas", tab + "Panel"), tab + "Controller");
        }

        static T Control<T>(Component controller, string field) where T : Component
        {
            return Wiring.Get<T>(controller, field);
        }

        /// <summary>The console's set command: a slider or dropdown of the panel.</summary>
        static void Set(string name, string value)
        {
            new ConsoleCommands().Run("set " + name + " " + value);
        }

        [Fact]
        public void OptionsPanelHoldsControlsAndSwitchesTabs()
        {
            World.PrefabEditor();
            Assert.True(Assets.Code.UI.Controls.Instance.ControlsEnabled);
            World.Click("Menu"); // the game menu offers no saving nor a seed in the editor
            Assert.False(Assets.Code.UI.Controls.Instance.ControlsEnabled);
            Assert.False(World.Go("Canvas", "SaveButton").activeSelf);
            Assert.False(World.Go("Canvas", "SeedText").activeSelf);
            World.Click("OptionsButton");
            World.Click("Video");
            Assert.True(World.Go("Canvas", "VideoPanel").activeSelf);
            World.Click("Audio");
            Assert.False(World.Go("Canvas", "VideoPanel").activeSelf);
            Assert.True(World.Go("Canvas", "AudioPanel").activeSelf);
            World.Click("Back");
            Assert.False(World.Go("Canvas", "OptionsPanel").activeSelf);
            World.Click("CloseMenu");
            Assert.True(Assets.Code.UI.Controls.Instance.ControlsEnabled);

            // A colony game offers saving and shows its seed; multiplayer needs Steam.
            World.NewGameScene();
            var shell = Make.Get(World.Go("Canvas", "GameMenu"), "InGameOptionsController");
            World.Go("Canvas", "GameMenu").SetActive(true);
            Assert.True(World.Go("Canvas", "SaveButton").activeSelf);
            Assert.True(World.Go("Canvas", "SeedText").activeSelf);
            Assert.False(Wiring.Get<GameObject>(shell, "multiplayerButton").activeSelf);
            World.Text("SeedInput", "kin");
            World.Click("Translocate");
            Assert.Equal("Seed [kin]", World.Go("Canvas", "SeedText").GetComponent<Text>().text);
        }

        [Fact]
        public void VideoChoicesApplyAndPersist()
        {
            var gm = World.PrefabEditor();
            var video = Open("Video");
            Set("AntiAliasing", "FXAA");
            Assert.True(Wiring.Get<Antialiasing>(gm, "fxaa").enabled);
            Assert.False(Wiring.Get<Smaa.SMAA>(gm, "smaa").enabled);
            Set("SSAO", "Medium");
            Assert.True(Wiring.Get<SSAOPro>(gm, "ssaoPro").enabled);
            Assert.Equal(SSAOPro.SampleCount.Medium, Wiring.Get<SSAOPro>(gm, "ssaoPro").Samples);
            // "0" picks the dropdown's first entry, which turns SSAO off. Back stores it as "Off".
            Set("SSAO", "0");
            Assert.False(Wiring.Get<SSAOPro>(gm, "ssaoPro").enabled);
            Set("Shadows", "Off");
            Assert.Equal(LightShadows.None, Wiring.Get<Light>(gm, "sunLight").shadows);
            Assert.Equal(0, GameManager.shadowMode);
            World.Click("Vignette");
            var vignette = Wiring.Get<VignetteAndChromaticAberration>(gm, "vignetteAndChromaticAberration");
            // The click flips whichever state the box had, so the expected intensity follows the
            // box: 0.117 when ticked, 0 when not.
            Assert.Equal(Control<Toggle>(video, "vignette").isOn ? 0.117f : 0f, vignette.intensity);
            Set("DrawDistance", "1");
            // The far plane is 144 + 880 × draw distance, so 1 gives 1024.
            Assert.Equal(1024f, Engine.MainCamera.farClipPlane);
            Set("Particles", "Off");
            Assert.Equal(ParticleQuality.Off, GameManager.ParticleQuality);

            // Index 0 is the first resolution offered, which is 1280 wide here.
            Set("Resolution", "0");

            World.Click("Back");
            // The choices are checked after Back, where they are stored.
            Assert.Equal("FXAA", PlayerPrefs.GetString("AA"));
            Assert.Equal("Off", PlayerPrefs.GetString("SSAO"));
            Assert.Equal(0, PlayerPrefs.GetInt("shadows"));
            Assert.Equal(1f, PlayerPrefs.GetFloat("drawdistance"));
            Assert.Equal(1280, PlayerPrefs.GetInt("res_width"));
            Assert.Equal(1280, Screen.width);

            // A stored resolution the screen does not offer falls back to the desktop's.
            PlayerPrefs.SetInt("res_width", 999);
            // Applying the settings must also leave the main camera enabled.
            GameManager.ApplyVideoSettings();
            Assert.Equal(1920, Screen.width);
            Assert.True(Engine.MainCamera.enabled);
        }

        /// <summary>
        /// The program run apart in this folder, driven through its standard input as A6_QuitButtonEndsTheProgram does
        /// (a new start: this player is the next one); it ends by quit. Returns what it wrote to standard error.
        /// </summary>
        static string RunApart(string commands)
        {
            // Starts a separate process from the game's assembly and skips the splash.
            var start = new ProcessStartInfo("dotnet", "\"" + typeof(Boot).Assembly.Location + "\" --skipsplash") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                // "quit" ends the run, and closing standard input marks the end of the commands.
                process.StandardInput.Write(commands + "quit\n");
                process.StandardInput.Close();
                // Standard output is drained in the background while standard error is read to the
                // end. Reading one pipe to its end first could stall the child once the other
                // pipe's buffer fills.
                process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // Every caller also proves that the run ended with exit code 0.
                Assert.Equal(0, process.ExitCode);
                return errors;
            }
        }

        [Fact]
        public void QualityAndScreenModeStayForTheNextStart()
        {
            var quality = QualitySettings.GetQualityLevel();
            // Starts in full screen, so the other run's Fullscreen click turns it off.
            Screen.fullScreen = true;
            try
            {
                RunApart("frames 5\nclick PrefabEditor\nframes 100\nclick Menu\nclick OptionsButton\nclick Video\nset Quality Low\nclick Fullscreen\nclick Back\n");
                // This player starts after the other run and loads what that run stored.
                World.Menu();
                World.Click("Options");
                World.Click("Video");
                Assert.Equal("Low", QualitySettings.names[World.Go("Canvas", "Quality").GetComponent<Dropdown>().value]);
                Assert.False(World.Go("Canvas", "Fullscreen").GetComponent<Toggle>().isOn);
            }
            finally
            {
                // Restored so that the following tests in the collection start with the same
                // quality and screen mode.
                QualitySettings.SetQualityLevel(quality);
                Screen.fullScreen = true;
            }
        }

        [Fact]
        public void MenuOptionsBackKeepsWhatTheLastRunStored()
        {
            // Stored by an earlier run: volumes and a resolution; no video choices.
            World.Menu();
            // Stored before the other run starts, which reads them as an earlier run's choices.
            PlayerPrefs.SetInt("SettingsVersion", 4);
            PlayerPrefs.SetFloat("masterVolume", -7f);
            PlayerPrefs.SetFloat("uiVolume", -40f);
            // The other run finds this resolution and must store 1280 as res_width.
            Screen.SetResolution(1280, 720, true);
            try
            {
                RunApart("frames 5\nclick Options\nclick Back\n"); // the options open on the video tab
                // The other run's PlayerPrefs are read straight from its JSON file.
                var stored = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(Application.persistentDataPath + "/PlayerPrefs.json"));
                Assert.Equal(-7f, (float)stored["masterVolume"]);
                Assert.Equal(-40f, (float)stored["uiVolume"]);
                Assert.Equal(1280, (int)stored["res_width"]);
                // the game's defaults where nothing was stored: shadows 3, particles 2, the camera's distances
                Assert.Equal(3, (int)stored["shadows"]);
                Assert.Equal(2, (int)stored["particles"]);
                // Draw distance is stored as a fraction: (1000 − 144) / 880 ≈ 0.973 gives back the
                // camera's 1000, checked to two decimals.
                Assert.Equal(1000f, 144 + 880 * (float)stored["drawdistance"], 2);
                Assert.Equal(256, (int)stored["objectdistance"]);
            }
            finally
            {
                // Puts back the resolution the other tests expect.
                Screen.SetResolution(1920, 1080, true);
            }
        }

        [Fact]
        public void MenuVideoTabShowsStoredChoicesAndStoresItsOwn()
        {
            // The main menu's options, with choices stored by an earlier run: the video tab shows them, Back stores a change.
            World.Menu();
            PlayerPrefs.SetString("AA", "SMAA");
            PlayerPrefs.SetInt("objectdistance", 250);
            World.Click("Options");
            World.Click("Video");
            var video = Make.Get(World.Go("Canvas", "VideoPanel"), "VideoController");
            // The slider shows the stored 250 as 0.25.
            Assert.Equal(0.25f, Control<Slider>(video, "objectDistance").value, 4);
            Set("AntiAliasing", "FXAA");
            Assert.True(Engine.MainCamera.GetComponent<Antialiasing>().enabled);
            World.Click("Display");
            Set("Brightness", "0.75");
            // Brightness is centred on a slider value of 0.5: 0.5 gives 0, 0.75 gives 50 and 1
            // gives 100.
            Assert.Equal(50f, Engine.MainCamera.GetComponent<BrightnessContrastGamma>().Brightness);
            World.Click("Back");
            Assert.Equal("FXAA", PlayerPrefs.GetString("AA"));
            Assert.Equal(250, PlayerPrefs.GetInt("objectdistance"));
            Assert.Equal(50f, PlayerPrefs.GetFloat("brightness"));
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void AudioSlidersSetMixerAndSave()
        {
            World.PrefabEditor();
            var audio = Open("Audio");
            Set("MusicVolume", "-30");
            Set("UiVolume", "-5");
            // The slider value reaches the mixer unchanged, so -30 stays -30.
            Assert.Equal(-30f, Wiring.Get<AudioMixerGroup>(audio, "musicMixer").audioMixer.GetFloat("musicVolume"));
            World.Click("Back");
            Assert.Equal(-30f, PlayerPrefs.GetFloat("musicVolume"));
            Assert.Equal(-5f, PlayerPrefs.GetFloat("uiVolume"));

            // Reopened, the sliders show what the mixer holds.
            Open("Video");
            // With the audio tab hidden, the slider and the mixer are made to disagree. Once the
            // tab is shown, the slider must take the mixer's value.
            Control<Slider>(audio, "musicVolume").value = 0f;
            Wiring.Get<AudioMixerGroup>(audio, "musicMixer").audioMixer.SetFloat("musicVolume", -30f);
            World.Click("Audio");
            Assert.Equal(-30f, Control<Slider>(audio, "musicVolume").value);
        }

        [Fact]
        public void DisplaySlidersGradeTheCamerasAndReset()
        {
            World.PrefabEditor();
            var display = Open("Display");
            var grading = Wiring.Get<BrightnessContrastGamma>(display, "settings");
            var iso = Wiring.Get<BrightnessContrastGamma>(display, "isoSettings");
            // Values past the end clamp to 1, which gives brightness 100.
            Set("Brightness", "1.3"); // past the slider's end: its most
            Set("Contrast", "0.25");
            Set("Gamma", "0.5");
            Assert.Equal(100f, grading.Brightness);
            // Contrast maps like brightness: 0.25 gives (0.25 − 0.5) × 200 = −50.
            Assert.Equal(-50f, grading.Contrast);
            // Gamma is not centred on 0.5: 0.5 gives 1.1, while the reset's 0.45 gives 1.
            Assert.Equal(1.1f, grading.Gamma, 4);
            // The iso camera's grading follows the main one.
            Assert.Equal(100f, iso.Brightness);
            World.Click("Back");
            Assert.Equal(100f, PlayerPrefs.GetFloat("brightness"));

            Open("Display");
            // Reset sets the gradings and sliders back at once, without Back.
            World.Click("ResetDefaults");
            Assert.Equal(0f, grading.Brightness);
            Assert.Equal(0f, grading.Contrast);
            Assert.Equal(1f, grading.Gamma);
            Assert.Equal(0.5f, Control<Slider>(display, "brightnessSlider").value);
            Assert.Equal(0.45f, Control<Slider>(display, "gammaSlider").value, 4);

            // the main menu's display tab shows the stored grading (the reset is not stored: no Back)
            World.Click("MainMenuButton");
            World.Until(() => UnityEngine.SceneManagement.SceneManager.GetSceneByName("MainMenuScene").isLoaded, "the main menu");
            UnityPlayer.Frames(2);
            World.Click("Options");
            World.Click("Display");
            // A slider value of 1 shows the stored brightness of 100, not the reset, which was
            // never stored.
            Assert.Equal(1f, Control<Slider>(Make.Get(World.Go("Canvas", "DisplayPanel"), "DisplayController"), "brightnessSlider").value);
        }

        [Fact]
        public void GameplaySettingsApplyAndSaveOnClose()
        {
            // The main menu's options: no minimap and no game there; the tab still loads the stored values.
            World.Menu();
            // The main menu's tab reads the stored 30.
            PlayerPrefs.SetInt("autosave", 30);
            World.Click("Options");
            World.Click("Settings");
            Assert.Equal("30 Mins", World.Go("Canvas", "autoSaveSlider").transform.Find("Background").Find("Text").GetComponent<Text>().text);
            Assert.Empty(World.Errors);
            // This is set after the main menu, so the in-game tab showing 15 means it reads the
            // game manager's value rather than the stored 30.
            GameManager.AutoSaveMins = 15;

            var gm = World.PrefabEditor();
            var settings = Open("Settings");
            var minimap = World.Go("Canvas", "Minimap");
            var autoSaveText = World.Go("Canvas", "autoSaveSlider").transform.Find("Background").Find("Text").GetComponent<Text>();
            Assert.True(minimap.activeSelf);
            Assert.Equal(new Vector2(256, 256), minimap.GetComponent<RectTransform>().sizeDelta);
            Assert.Equal("15 Mins", autoSaveText.text);

            // Assigning the value runs the slider's change handler, which must update the label
            // and the game manager at once.
            Control<Slider>(settings, "autoSaveSlider").value = 0f;
            // Zero minutes reads "Off", not "0 Mins".
            Assert.Equal("Off", autoSaveText.text);
            Assert.Equal(0, GameManager.AutoSaveMins);
            Control<Slider>(settings, "mouseSensitivity").value = 1f;
            // A slider value of 1 gives a sensitivity of 10.
            Assert.Equal(10f, GameSettings.MOUSE_SENSITIVITY, 4);
            // Entry 0 hides the minimap.
            Control<Dropdown>(settings, "minimapDropdown").value = 0;
            Assert.False(minimap.activeSelf);
            World.Click("KinSpawn");
            Assert.False(gm.AllowPortalSpawn);
            World.Click("ScreenEdge");
            Assert.True(Wiring.Get<RtsVoxelCameraMouse>(settings, "voxelMouse").AllowScreenEdgeMove);

            // Leaving the tab stores its settings, so no Back is needed.
            World.Click("Video");
            Assert.Equal(0, PlayerPrefs.GetInt("minimap"));
            Assert.Equal(0, PlayerPrefs.GetInt("autosave"));
            Assert.Equal(1, PlayerPrefs.GetInt("screenEdge"));
            Assert.Equal(10f, PlayerPrefs.GetFloat("mouseSens"), 4);
        }

        [Fact]
        public void AnExceptionOfTheKinSpawnBoxIsLoggedAndTheProgramGoesOn()
        {
            // In the menu of a new start no game is behind the box: its handler throws, and is logged as Unity's event system logs it.
            Assert.Contains("NullReferenceException", RunApart("frames 5\nclick Options\nclick Settings\nclick KinSpawn\nclick Back\n"));
        }
    }
}
