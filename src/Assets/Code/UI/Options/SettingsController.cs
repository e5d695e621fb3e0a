/*
 * Binds the general options panel to game settings: minimap size, screen-edge camera movement,
 * mouse sensitivity, autosave interval and portal spawning. Awake attaches handlers that apply
 * each change at once. OnEnable loads stored PlayerPrefs values, or defaults, into the controls
 * and then calls each handler directly. This applies the setting even when the stored value equals
 * the control's current value and no change event fires. OnDisable saves the values back, except
 * the portal toggle, which is only mirrored from the game manager.
 */
using Assets.Code.Library;
using Assets.Code.UI.MainMenu;
using Assets.Code.Game;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI.Options
{
	internal class SettingsController : MonoBehaviour
	{
		[SerializeField]
		private Dropdown minimapDropdown;

		[SerializeField]
		private GameObject minimap;

		[SerializeField]
		private Toggle screenEdgeToggle;

		[SerializeField]
		private RtsVoxelCameraMouse voxelMouse;

		[SerializeField]
		private Slider mouseSensitivity;

		[SerializeField]
		private Slider autoSaveSlider;

		/// <summary>
		/// Label shown on the autosave slider, looked up in Awake.
		/// </summary>
		private Text autoSaveText;

		[SerializeField]
		private Toggle kinSpawnToggle;

	

		private void Awake()
		{
			this.minimapDropdown.onValueChanged.AddListener(this.minimapValueChanged);
			this.screenEdgeToggle.onValueChanged.AddListener(this.screenEdgeValueChanged);
			this.mouseSensitivity.onValueChanged.AddListener(this.mouseSensitivityValueChanged);
			this.autoSaveSlider.onValueChanged.AddListener(this.autoSaveValueChanged);
			this.kinSpawnToggle.onValueChanged.AddListener(this.kinSpawnValueChangled);
			// Depends on the slider's hierarchy containing an object named Background with a Text
			// object beneath it.
			this.autoSaveText = this.autoSaveSlider.gameObject.FindChild("Background",true).FindChild("Text").GetComponent<Text>();
		}

		private void kinSpawnValueChangled(bool value)
		{
			GameManager.Instance.AllowPortalSpawn = value;
		}

		private void autoSaveValueChanged(float value)
		{
			// A value of 0 turns autosave off. Other values are truncated to whole minutes; for
			// example, 7.6 shows "7 Mins" and stores 7.
			if (value == 0)
			{
				this.autoSaveText.text = "Off";
			}
			else
			{
				this.autoSaveText.text = (int)value + " Mins";
			}
			GameManager.AutoSaveMins = (int)value;
		}

		private void mouseSensitivityValueChanged(float value)
		{
			// Maps the 0–1 slider onto a sensitivity of 0.1 to 10. For example, 0.5 gives 0.1 +
			// 4.95 = 5.05.
			GameSettings.MOUSE_SENSITIVITY = 0.1f + value * 9.9f;
		}

		private void screenEdgeValueChanged(bool value)
		{
			if (this.voxelMouse != null)
			{
				this.voxelMouse.AllowScreenEdgeMove = value;
			}
		}

		private void minimapValueChanged(int value)
		{
			if (this.minimap != null)
			{
				//0 is off and no minimap.
				this.minimap.SetActive(!(value == 0));

				if (value != 0)
				{
					//To get the dynamic sizing we use the dropdown value.
					this.minimap.GetComponent<RectTransform>().sizeDelta = new Vector2(value * 128, value * 128);
				}
			}
		}

		private void OnDisable()
		{
			// Saving on disable stores the current values each time the panel closes.
			this.SaveSettings();
		}

		public void SaveSettings()
		{
			//Save off all of the properties to the config.
			PlayerPrefs.SetInt("minimap", this.minimapDropdown.value);
			PlayerPrefs.SetInt("screenEdge", this.screenEdgeToggle.isOn ? 1 : 0);
			PlayerPrefs.SetFloat("mouseSens", GameSettings.MOUSE_SENSITIVITY);
			PlayerPrefs.SetInt("autosave", GameManager.AutoSaveMins);
		}

		private void OnEnable() 
		{
			//Set up our user settings upon show by checking the player prefs. Default to medium settings for a better user experience.
			if (PlayerPrefs.HasKey("minimap"))
			{
				minimapDropdown.value = PlayerPrefs.GetInt("minimap");
			}
			else
			{
				minimapDropdown.value = 2;
			}

			this.minimapValueChanged(this.minimapDropdown.value);

			if (PlayerPrefs.HasKey("screenEdge"))
			{
				screenEdgeToggle.isOn = PlayerPrefs.GetInt("screenEdge") != 0;
			}
			else
			{
				screenEdgeToggle.isOn = false;
			}

			this.screenEdgeValueChanged(this.screenEdgeToggle.isOn);

			if (PlayerPrefs.HasKey("mouseSens"))
			{
				// This is the inverse of mouseSensitivityValueChanged: it turns a stored
				// sensitivity back into a 0–1 slider position.
				mouseSensitivity.value = (PlayerPrefs.GetFloat("mouseSens") - 0.1f) / 9.9f;
			}
			else
			{
				// 0.09090909 is about 0.9 / 9.9, which maps back to a sensitivity of about 1.0.
				mouseSensitivity.value = 0.09090909f;
			}

			this.mouseSensitivityValueChanged(mouseSensitivity.value);

			if (PlayerPrefs.HasKey("autosave"))
			{
				GameManager.AutoSaveMins = PlayerPrefs.GetInt("autosave");
			}

			// Without a stored value, the slider shows the value GameManager.AutoSaveMins already
			// holds.
			this.autoSaveSlider.value =GameManager.AutoSaveMins;
			this.autoSaveValueChanged(this.autoSaveSlider.value);

			// The portal toggle is read from the game manager rather than PlayerPrefs, and
			// SaveSettings does not store it.
			if (GameManager.Instance != null)
			{
				this.kinSpawnToggle.isOn = GameManager.Instance.AllowPortalSpawn;
			}
		}
	}
}
