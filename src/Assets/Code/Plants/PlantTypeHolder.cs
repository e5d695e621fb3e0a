/*
 * Declares MealType, six meal values ending with Unknown.
 */
using UnityEngine;
using System.Xml.Serialization;
using Assets.Code.UI.Taskbar;

namespace Assets.Code.Plants
{
	public enum MealType
	{
		Raw,
		Basic,
		Gourmet,
		Potent,
		Ingredient,
		Unknown,
	}

}
