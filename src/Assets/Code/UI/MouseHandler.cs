/*
 * Runs a configurable UnityEvent when a pointer-down on this UI object comes from the one chosen
 * mouse button; presses from other buttons are ignored.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;


namespace Assets.Code.UI
{
	using Assets.Code.Library;

	using UnityEngine;
	using UnityEngine.Events;
	using UnityEngine.EventSystems;
	using UnityEngine.UI;


	public class MouseHandler : MonoBehaviour, IPointerDownHandler
	{
		[SerializeField]
		private PointerEventData.InputButton button;

		[SerializeField]
		private UnityEvent callBack;

		public PointerEventData.InputButton Button
		{
			get
			{
				return this.button;
			}
		}
		public void OnPointerDown(PointerEventData eventData)
		{
			if (eventData.button == this.button)
			{
				this.callBack.Invoke();
			}
		}

		/// <summary>
		/// Listeners build up rather than replace each other. If this is called twice, both actions
		/// run on each matching press.
		/// </summary>
		public void AssignCallback(UnityAction action)
		{
			this.callBack.AddListener(action);
		}
	}
}
