/*
 * Builds a greyed-out menu entry for an action that can't be taken: it clones the prefab under the
 * parent, shows the tooltip and friendly name, hides any accent, and disables clicks until Destroy
 * removes the clone.
 */
using Assets.Code.Commands.Actions;
using Assets.Code.Objects;
using Assets.Code.UI.Crafting;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI.ContextMenu
{
    public class InactiveButton
    {
        private GameObject buttonGO;
        public InactiveButton(DisabledAction ia, GameObject buttonPrefab, Transform parent)
        {
            buttonGO = GameObject.Instantiate(buttonPrefab);
            buttonGO.transform.SetParent(parent);
            buttonGO.GetComponent<TooltipTrigger>().ToolTipText = ia.Tooltip;
            buttonGO.GetComponentInChildren<Text>().text = ActionHelper.GetFriendlyName(ia.ActionType);
            // The accent child may be absent, so a null result is skipped.
            var accent = buttonGO.transform.FindChild("Accent");
            if (accent != null)
            {
                accent.gameObject.SetActive(false);
            }
            var button = buttonGO.GetComponentInChildren<Button>();
            // Clearing runtime listeners and turning off interactable together keep clicks from
            // doing anything.
            button.onClick.RemoveAllListeners();
            button.interactable = false;

        }

        public void Destroy()
        {
            GameObject.Destroy(buttonGO);
        }
    }
}
