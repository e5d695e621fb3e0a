/*
 * Declares BuildMode, five values with None as the default zero value.
 */
using System;
using Assets.Code.UI.InfoDialog;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI.BuildingTaskbar
{
	public enum BuildMode
	{
		None,
		Wall,
		Floor,
		Roof,
		Object
	}
}
