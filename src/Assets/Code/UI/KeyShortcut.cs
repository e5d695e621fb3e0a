using Assets.Code.Objects;
using Assets.Code.UI;
using Assets.Code.Utility;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Clicks the attached button when key is pressed.
/// </summary>
[RequireComponent(typeof(Button))]
public class KeyShortcut : MonoBehaviour
{
    [SerializeField]
    private KeyCode key;
    private Button button;
    [SerializeField]
    private bool alwaysActive;

    private void Start()
    {
        //get the attached button
        this.button = GetComponent<Button>();

    }

    private void Update ()
	{
	    // alwaysActive skips the chat and control checks. Controls is only consulted while
	    // Engine.Valid.
	    if (!alwaysActive)
	    {
            //allow it to ignore engine state (ResearchTable in prefab editor)
            if (Engine.Valid)
            {
                //only fire this if chat window is not open
                if (Controls.Instance.chatPanel.activeSelf || !Controls.Instance.ControlsEnabled) return;
            }
	    }

	    // onClick.Invoke calls the listeners even when the button is not interactable.
	    if (Input.GetKeyDown(key)) button.onClick.Invoke();
	}
}
