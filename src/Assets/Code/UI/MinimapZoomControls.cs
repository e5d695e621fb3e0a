/*
 * Zooms the minimap camera by changing its orthographic size in steps of 16, always kept within 16
 * to 128.
 */
using UnityEngine;
using Assets.Code.UI;

namespace Assets.Code.UI
{
	public class MinimapZoomControls : MonoBehaviour
	{
		[SerializeField]
		private Camera miniMapCamera;


		private float zoom
		{
			get { return miniMapCamera.orthographicSize; }

			// The clamp keeps repeated clicks in range. For example, ZoomOut at 128 stays at 128,
			// and ZoomIn at 16 stays at 16.
			set { miniMapCamera.orthographicSize = Mathf.Clamp(value, 16, 128); }
		}

		public void ZoomIn()
		{
			zoom -= 16;
		}

		public void ZoomOut()
		{
			zoom += 16;
		}
	}
}
