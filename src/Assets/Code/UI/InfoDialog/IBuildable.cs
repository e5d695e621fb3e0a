/*
 * IBuildable can build, destroy, receive two transforms and report its visibility.
 */
using Assets.Code.UI.BuildingTaskbar;
using UnityEngine;

namespace Assets.Code.UI.InfoDialog
{
	interface IBuildable
	{
		void Build();
		void Destroy();
		void SetReferences(Transform taskBarParent, Transform objectHolder);
		bool Visible();
	}
}
