/*
 * Binds four volume sliders to mixer parameters named masterVolume, musicVolume, sfxVolume and
 * uiVolume. Awake wires each slider so that moving it writes its value straight to its mixer.
 * OnEnable reads the mixer values back into the sliders each time the panel is shown. SaveSettings
 * copies the current mixer values into PlayerPrefs under the same names.
 */
using Assets.Code.Library;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

namespace Assets.Code.UI.Options
{
	internal class AudioController : MonoBehaviour
	{
		[SerializeField]
		private Slider masterVolume;

		[SerializeField]
		private Slider musicVolume;

		[SerializeField]
		private Slider sfxVolume;

		[SerializeField]
		private Slider uiVolume;

		[SerializeField]
		private AudioMixerGroup masterMixer;

		[SerializeField]
		private AudioMixerGroup musicMixer;

		[SerializeField]
		private AudioMixerGroup sfxMixer;

		[SerializeField]
		private AudioMixerGroup uiMixer;

		/// <summary>
		/// Awake has already added the listeners, so assigning slider.value here fires
		/// onValueChanged, which writes the same value back to the mixer.
		/// </summary>
		private void OnEnable()
		{
			this.InitSetting(this.masterMixer, this.masterVolume, "masterVolume");
			this.InitSetting(this.musicMixer, this.musicVolume, "musicVolume");
			this.InitSetting(this.sfxMixer, this.sfxVolume, "sfxVolume");
			this.InitSetting(this.uiMixer, this.uiVolume, "uiVolume");
		}

		//Note lambda closure.
		private void Awake()
		{
			// Slider values go to the mixer unscaled, so each slider's minimum and maximum must be
			// in the parameter's own units.
			this.masterVolume.onValueChanged.AddListener(value =>
				this.masterMixer.audioMixer.SetFloat("masterVolume", value));

			this.musicVolume.onValueChanged.AddListener(value =>
				this.musicMixer.audioMixer.SetFloat("musicVolume", value));

			this.sfxVolume.onValueChanged.AddListener(value =>
				this.sfxMixer.audioMixer.SetFloat("sfxVolume", value));

			this.uiVolume.onValueChanged.AddListener(value =>
				this.uiMixer.audioMixer.SetFloat("uiVolume", value));
		}

		private void InitSetting(AudioMixerGroup mixer, Slider slider, string setting)
		{
			// The mixer value is copied directly, with no conversion, into the slider position.
			slider.value = mixer.audioMixer.GetFloat(setting);
		}

		/// <summary>
		/// Values are read from the mixers rather than the sliders, so this stores whatever was
		/// last applied to each mixer.
		/// </summary>
		public void SaveSettings()
		{
			// Save what the mixer has to the config files.
			PlayerPrefs.SetFloat("masterVolume", this.masterMixer.audioMixer.GetFloat("masterVolume"));
			PlayerPrefs.SetFloat("musicVolume", this.musicMixer.audioMixer.GetFloat("musicVolume"));
			PlayerPrefs.SetFloat("sfxVolume", this.sfxMixer.audioMixer.GetFloat("sfxVolume"));
			PlayerPrefs.SetFloat("uiVolume", this.uiMixer.audioMixer.GetFloat("uiVolume"));
		}
	}
}
