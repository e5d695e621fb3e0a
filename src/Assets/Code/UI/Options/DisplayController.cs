/*
 * Maps three 0–1 sliders onto the brightness, contrast and gamma of a BrightnessContrastGamma
 * component, and copies each value to an optional second component (isoSettings). Brightness and
 * contrast span −100 to 100, and gamma spans 0.1 to 2.1. OnEnable converts the current settings
 * back into slider positions. SaveSettings stores the primary settings in PlayerPrefs, and
 * ResetDefeaults restores 0, 0 and 1 before refreshing the sliders.
 */
using Colorful;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI.Options
{
	internal class DisplayController : MonoBehaviour
	{
		[SerializeField]
		private BrightnessContrastGamma settings;

		[SerializeField]
		private BrightnessContrastGamma isoSettings;

		[SerializeField]
		private Slider brightnessSlider;

		[SerializeField]
		private Slider contrastSlider;

		[SerializeField]
		private Slider gammaSlider;

		private void Awake()
		{
			this.brightnessSlider.onValueChanged.AddListener(this.BrightnessChanged);
			this.contrastSlider.onValueChanged.AddListener(this.ContrastChanged);
			this.gammaSlider.onValueChanged.AddListener(this.GammaChanged);
		}

		public void SaveSettings()
		{
			PlayerPrefs.SetFloat("brightness", this.settings.Brightness);
			PlayerPrefs.SetFloat("contrast", this.settings.Contrast);
			PlayerPrefs.SetFloat("gamma", this.settings.Gamma);
		}

		private void OnEnable()
		{
			// This is the inverse of GammaChanged. For example, gamma 1 gives (1 − 0.1) / 2 =
			// 0.45, and the clamp keeps out-of-range gamma within the slider.
			this.gammaSlider.value = Mathf.Clamp01((this.settings.Gamma - 0.1f) / 2.0f);
			// Contrast 0 maps to 0.5, the middle of the slider, while −100 maps to 0 and 100 maps
			// to 1; brightness uses the same mapping.
			this.contrastSlider.value = (this.settings.Contrast - -100.0f) / (100.0f - -100.0f);
			this.brightnessSlider.value = (this.settings.Brightness - -100.0f) / (100.0f - -100.0f);
		}

		public void BrightnessChanged(float bValue)
		{
			// For example, a slider value of 0.75 gives −100 + 0.75 × 200 = 50.
			this.settings.Brightness = -100.0f + (bValue * (100 - -100));

			if (this.isoSettings != null)
			{
				this.isoSettings.Brightness = this.settings.Brightness;
			}
		}

		public void ContrastChanged(float cValue)
		{
			this.settings.Contrast = -100.0f + (cValue * (100 - -100));

			if (this.isoSettings != null)
			{
				this.isoSettings.Contrast = this.settings.Contrast;
			}
		}

		public void GammaChanged(float gValue)
		{
			// A slider value of 0 gives 0.1, 1 gives 2.1, and 0.45 gives the default of 1.0.
			this.settings.Gamma = 0.1f + gValue * 2;

			if (this.isoSettings != null)
			{
				this.isoSettings.Gamma = this.settings.Gamma;
			}
		}

		public void ResetDefeaults()
		{
			this.settings.Brightness = 0;
			this.settings.Contrast = 0;
			this.settings.Gamma = 1;

			if (this.isoSettings != null)
			{
				this.isoSettings.Brightness = this.settings.Brightness;
				this.isoSettings.Contrast = this.settings.Contrast;
				this.isoSettings.Gamma = this.settings.Gamma;
			}

			// Reusing OnEnable moves the sliders to match the defaults. Because the listeners are
			// attached, this also recomputes the settings from those slider positions.
			this.OnEnable();
		}
	}
}
