/*
 * Checks that player preferences written while the menu is open are read when a new game starts.
 * The first test stores one value per setting under settings version 4. It then asserts that each
 * value reached its scene component, found by field name through Wiring.Get. The second test
 * checks that a different stored version clears the stored keys back to defaults, and that an
 * older lowercase version key moves stored shadows to mode 2. Every test writes its preferences
 * after World.Menu and before clicking New, because the values are read when the world opens.
 */
using Assets.Code.Game;
using Assets.Code.UI;
using Assets.Code.Utility;
using Colorful;
using Host;
using UnityEngine;
using UnityEngine.Audio;
using UnityStandardAssets.ImageEffects;
using Xunit;

namespace Game.Tests.Start
{
    [Collection("Player")]
    public class StoredSettingsTests
    {
        /// <summary>
        /// Reads the current value of the named exposed parameter from the mixer behind the game
        /// manager's AudioMixerGroup field of the given name.
        /// </summary>
        static float Volume(GameManager gm, string mixer, string name)
        {
            return Wiring.Get<AudioMixerGroup>(gm, mixer).audioMixer.GetFloat(name);
        }

        [Fact]
        public void StoredSettingsAreAppliedWhenTheWorldOpens()
        {
            World.Menu();
            // Version 4 is the version the second test finds stored after its wipe, so these
            // values are kept rather than cleared.
            PlayerPrefs.SetInt("SettingsVersion", 4);
            PlayerPrefs.SetInt("shadows", 0);
            PlayerPrefs.SetString("AA", "SMAA");
            PlayerPrefs.SetString("SSAO", "Very Low");
            PlayerPrefs.SetInt("vignette", 1);
            PlayerPrefs.SetInt("chromatic", 0);
            PlayerPrefs.SetFloat("drawdistance", 0.5f);
            PlayerPrefs.SetInt("objectdistance", 100);
            PlayerPrefs.SetInt("minimap", 0);
            PlayerPrefs.SetInt("screenEdge", 0);
            PlayerPrefs.SetInt("autosave", 7);
            PlayerPrefs.SetFloat("brightness", 20f);
            PlayerPrefs.SetFloat("musicVolume", -12f);
            // Starting a new game is the point where the stored values are applied, so the asserts
            // below read the live components of the new world.
            World.Click("New");
            var gm = GameManager.Instance;

            Assert.Equal(LightShadows.None, Wiring.Get<Light>(gm, "sunLight").shadows);
            Assert.True(Wiring.Get<Smaa.SMAA>(gm, "smaa").enabled);
            Assert.False(Wiring.Get<Antialiasing>(gm, "fxaa").enabled);
            Assert.Equal(SSAOPro.SampleCount.VeryLow, Wiring.Get<SSAOPro>(gm, "ssaoPro").Samples);
            var vignette = Wiring.Get<VignetteAndChromaticAberration>(gm, "vignetteAndChromaticAberration");
            Assert.Equal(0.117f, vignette.intensity);
            Assert.Equal(0f, vignette.chromaticAberration);
            Assert.True(vignette.enabled);
            Assert.Equal(584f, Engine.MainCamera.farClipPlane);
            Assert.Equal(100, gm.ObjectDistance);
            Assert.False(Wiring.Get<GameObject>(gm, "minimap").activeSelf);
            Assert.False(Wiring.Get<RtsVoxelCameraMouse>(gm, "voxelMouse").AllowScreenEdgeMove);
            Assert.Equal(7, GameManager.AutoSaveMins);
            Assert.Equal(20f, Wiring.Get<BrightnessContrastGamma>(gm, "isoDisplaySettings").Brightness);
            Assert.Equal(-12f, Volume(gm, "musicMixer", "musicVolume"));
        }

        [Fact]
        public void OldSettingsAreWipedOrMigrated()
        {
            // Settings of another version: the first run wipes them all.
            World.Menu();
            // Any stored version other than 4 triggers the wipe, so the two keys below count as
            // absent and the defaults 256 and 15 apply.
            PlayerPrefs.SetInt("SettingsVersion", 3);
            PlayerPrefs.SetInt("objectdistance", 100);
            PlayerPrefs.SetInt("autosave", 7);
            World.Click("New");
            Assert.Equal(256, GameManager.Instance.ObjectDistance);
            Assert.Equal(15, GameManager.AutoSaveMins);
            Assert.False(PlayerPrefs.HasKey("objectdistance"));
            // After the wipe the current version is written back, so a second start keeps the
            // player's values.
            Assert.Equal(4, PlayerPrefs.GetInt("SettingsVersion"));

            // Shadows stored by an older settings layout move to mode 2.
            World.Menu();
            PlayerPrefs.SetInt("SettingsVersion", 4);
            // Two version keys differing only in case are set: the one at 4 avoids the wipe, while
            // the lowercase one at 3 makes the stored shadows 0 migrate to mode 2, which the sun
            // light shows as soft shadows.
            PlayerPrefs.SetInt("settingsversion", 3);
            PlayerPrefs.SetInt("shadows", 0);
            World.Click("New");
            Assert.Equal(2, GameManager.shadowMode);
            Assert.Equal(LightShadows.Soft, Wiring.Get<Light>(GameManager.Instance, "sunLight").shadows);
        }
    }
}
