/*
 * Declares three camera view modes: RTS, FPS and Isometric.
 */
using UnityEngine;

namespace Assets.Code.UI
{
	public enum CameraViewMode
	{
		RTS,
		FPS,
		Isometric,
	}
} 
