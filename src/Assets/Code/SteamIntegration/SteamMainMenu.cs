/*
 * Greets the player by Steam name when the menu starts, or leaves the label empty when no name
 * comes back.
 */
using Assets.Code.SteamIntegration;
using UnityEngine;
using UnityEngine.UI;

public class SteamMainMenu : MonoBehaviour
{
    [SerializeField] private Text steamPersonaNameText;

    void Start()
    {
        var steamName = SteamHelper.Instance.GetSteamPlayerName();
        steamPersonaNameText.text = string.IsNullOrEmpty(steamName) ? string.Empty : string.Format("Welcome {0}", SteamHelper.Instance.GetSteamPlayerName());
    }
}
