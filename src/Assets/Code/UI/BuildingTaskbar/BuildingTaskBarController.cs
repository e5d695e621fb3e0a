using System;
using Assets.Code.Shared;
using Assets.Code.UI.InfoDialog;
using Code.UI.MenuBars.BottomMenu.Building.BuildingBar;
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
