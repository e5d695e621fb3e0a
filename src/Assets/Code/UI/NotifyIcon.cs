/*
 * Keeps a prefab image with a tooltip on the UI canvas, over this object's screen position.
 * ToggleNotification sets the visible flag and creates the image the first time it is shown;
 * LateUpdate moves the image each frame and is the only place that turns it back on.
 */
using Assets.Code.UI.Crafting;
using Assets.Code.Utility;

using UnityEngine;

namespace Assets.Code.UI
{
	using Assets.Code.Library;
	using Assets.Code.UI.Crafting;
	using Assets.Code.Utility;

	using UnityEngine;

	internal class NotifyIcon : MonoBehaviour
	{
		[SerializeField]
		private GameObject _imagePrefab;

		[Tooltip("Tooltip")]
		[SerializeField]
		private string _tooltip = string.Empty;

		[SerializeField]
		private Vector3 _imageOffset = Vector3.zero;

		private TooltipTrigger _tooltipTrigger;
		private GameObject _instance;
		private bool _visible;

		private void LateUpdate()
		{
			if (_instance != null)
			{
				_instance.transform.position =
					Controls.Instance.CurrentCamera.WorldToScreenPoint(
						transform.position + HelperMethods.HalfVector3 + _imageOffset);

				// A negative z means the point is behind the camera, so the icon is hidden there.
				_instance.SetActive(_visible && _instance.transform.position.z >= 0);
			}
		}

		public void SetTooltip(string msg)
		{
			_tooltip = msg;

			// While the icon is hidden, the text is only stored; the next ToggleNotification(true)
			// applies it.
			if (_instance != null && _instance.activeSelf)
			{
				_tooltipTrigger.ToolTipText = _tooltip;
			}
		}

		public void ToggleNotification(bool visible)
		{
			_visible = visible;
			if (visible == true)
			{
				if (_instance == null)
				{
					_instance = Instantiate(_imagePrefab);
					_instance.transform.SetParent(Engine.Canvas.transform, false);
					_tooltipTrigger = _instance.GetComponentInChildren<TooltipTrigger>();
				}

				// The icon is drawn before the canvas's other children, so it sits beneath them.
				_instance.transform.SetAsFirstSibling();
				_tooltipTrigger.ToolTipText = _tooltip;
			}
			else if (_instance != null)
			{
				_instance.SetActive(false);
			}
		}
	}
}
