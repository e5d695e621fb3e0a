/*
 * Fills one work-list item for a command: the Image child gets the sprite named after the action
 * type and the Name child gets the action's friendly name, and the Assignees child is rebuilt with
 * one row per assigned worker.
 */
using Assets.Code.Attributes;
using Assets.Code.Commands;
using Assets.Code.Utility;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI.WorkManagement
{
	public partial class WorkManager
	{
		// Shows what the command is: the action's icon and name
		private void CreateCommandTargetImage(GameObject item, Command command)
		{
			// A command with no action leaves the icon and name as the prefab had them.
			if (command.Action == null)
				return;

			var image = item.FindChild("Image", true);
			if (image != null)
				image.GetComponent<Image>().sprite = Resources.Load<Sprite>(command.Action.ActionType.ToString());

			var label = item.FindChild("Name", true);
			if (label != null)
				label.GetComponent<Text>().text = command.Action.FriendlyName;
		}

		// Lists the Kin working on the command
		private void UpdateAssignees(GameObject item, Command command)
		{
			var parent = item.FindChild("Assignees", true);
			if (parent == null)
				return;

			// Clearing first stops rows piling up when this runs again for the same item.
			parent.gameObject.DestroyChildren();
			foreach (var worker in command.AssignedWorkers)
			{
				if (worker == null)
					continue;

				var assignee = Instantiate(assigneePrefab);
				assignee.transform.SetParent(parent, false);
				var info = worker.GetComponent<KinInfo>();
				// A worker without a KinInfo shows its game object name instead.
				assignee.GetComponentInChildren<Text>().text = info != null ? info.FullName : worker.name;
			}
		}
	}
}
