/*
 * While the in-game options panel is active, player controls are disabled, and they are re-enabled
 * when it closes. The save button appears only for new or loaded games, and the multiplayer button
 * additionally needs Steam to be initialized. The seed text is hidden in prefab editor mode.
 */
using Assets.Code.Game;
using UnityEngine;

namespace Assets.Code.UI.Options
{
	public class InGameOptionsController : MonoBehaviour
	{
		[SerializeField]
		private GameObject multiplayerButton;

		[SerializeField]
		private GameObject saveButton;

		[SerializeField]
		private GameObject seedText;

		private void OnEnable()
		{
			this.multiplayerButton.SetActive((GameManager.GameMode == GameMode.NewGame
			                                  || GameManager.GameMode == GameMode.LoadGame) && SteamManager.Initialized);

			this.saveButton.SetActive(GameManager.GameMode == GameMode.NewGame
			                          || GameManager.GameMode == GameMode.LoadGame);

			// The null check covers scenes that have no Controls instance.
			if (Controls.Instance != null)
			{
				Controls.Instance.DisableControls();
			}

			this.seedText.SetActive(GameManager.GameMode != GameMode.PrefabEditor);
		}

		private void OnDisable()
		{
			if (Controls.Instance != null)
			{
				Controls.Instance.EnableControls();
			}
		}
	}
}
