/*
 * Reads which size and difficulty toggles are on and sends those choices, along with a fixed
 * terrain method, to the game manager singleton. Each toggle's index in its array is cast straight
 * to the matching enum value, so the array order must follow the enum order.
 */
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.TerrainGeneration;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI.MainMenu
{
	internal class OptionSettingsManager : MonoBehaviour
	{
		[SerializeField]
		private Button translocateButton;

		[SerializeField]
		private Toggle[] sizeToggles;

		[SerializeField]
		private Toggle[] difficultyToggles;

	
		public void SetUserChoices()
		{
			GameManager.Instance.SetWorldSize(GetToggleSize());
			GameManager.Instance.SetDifficulty(GetDifficulty());
			GameManager.Instance.TerrainMethod = TerrainGenerationMethod.Terrain;
		}

		/// <summary>
		/// The first toggle that is on wins. For example, if the third toggle is on, the result is
		/// (WorldSize)2. If no toggle is on, the result is Small.
		/// </summary>
		private WorldSize GetToggleSize()
		{
			for (int i = 0; i < sizeToggles.Length; i++)
			{
				Toggle toggle = sizeToggles[i];

				if (toggle.isOn)
				{
					return (WorldSize)i;
				}
			}

			return WorldSize.Small;
		}

		private GameDifficulty GetDifficulty()
		{
			for (int i = 0; i < difficultyToggles.Length; i++)
			{
				Toggle toggle = difficultyToggles[i];

				if (toggle.isOn)
				{
					return (GameDifficulty)i;
				}
			}

			// Normal is returned when no difficulty toggle is on.
			return GameDifficulty.Normal;
		}
	}
}
