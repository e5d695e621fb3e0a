/*
 * Shows a tooltip on hover only while the linked button is not interactable, and hides it on exit
 * whatever the button's state.
 */
using Assets.Code.UI.Crafting;

using UnityEngine;
using UnityEngine.UI;

public class NonInteractiveTooltipLauncher : MonoBehaviour
{
	[SerializeField]
	private TooltipTrigger tooltip;

	[SerializeField]
	private Button button;

	public void PointerOver()
	{
		if (!this.button.interactable)
		{
			this.tooltip.Activate();
		}
	}

	public void PointerExit()
	{
		this.tooltip.Deactivate();
	}
}
