/*
 * Shows queued alert messages one at a time. Enqueue adds messages to a first-in, first-out queue,
 * and Update spawns the next alert only when there is no current alert object. Each alert is a
 * prefab instance parented to the engine canvas, with its text and its DestroyAfterTime lifetime
 * set from the message. When that object is destroyed, currentAlert compares equal to null, and
 * the next queued message can appear. An optional callback is attached to the prefab's left-button
 * MouseHandler.
 */
using System.Collections;
using System.Collections.Generic;
using Assets.Code.Utility;
using MirzaBeig.Gameplay;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Assets.Code.UI.Notifications
{
	public class AlertManager : MonoBehaviour
	{
		private class AlertMessage
		{
			public string Message;
			public float Timeout;
			public UnityAction Callback;
		}

		/// <summary>
		/// Set in Awake, so if several managers exist, the one whose Awake ran last is the
		/// instance.
		/// </summary>
		private static AlertManager instance;

		[SerializeField]
		private GameObject alertPrefab;

		private Queue<AlertMessage> messageQueue = new Queue<AlertMessage>();

		private GameObject currentAlert;

		public static AlertManager Instance
		{
			get
			{
				return instance;
			}
		}

		//Set our instance sigleton.
		private void Awake()
		{
			instance = this;
		}

		/// <summary>
		/// Alerts queued through this overload carry no callback, so no MouseHandler gets a
		/// listener.
		/// </summary>
		public void Enqueue(string msg, float timeout = 5f)
		{
			AlertMessage alert = new AlertMessage()
				            {
					            Message = msg, 
								Timeout = timeout
				            };

			this.messageQueue.Enqueue(alert);
		}

		public void Enqueue(string msg, float timeout, UnityAction callback)
		{
			AlertMessage alert = new AlertMessage()
				{
					Message = msg, 
					Timeout = timeout, 
					Callback = callback
				};

			this.messageQueue.Enqueue(alert);
		}

		/// <summary>
		/// Spawn a message in our message queue.
		/// </summary>
		private void Update()
		{
			// A destroyed GameObject compares equal to null in Unity, so this waits until the
			// previous alert's timer has removed it.
			if (this.currentAlert != null)
			{
				return;
			}

			if (this.messageQueue.Count == 0)
			{
				return;
			}

			this.SpawnAlert(this.messageQueue.Dequeue());
		}

		private void SpawnAlert(AlertMessage alert)
		{
			this.currentAlert = Instantiate(this.alertPrefab);
			// Passing false keeps the prefab's own local layout instead of preserving its world
			// position.
			this.currentAlert.transform.SetParent(Engine.Canvas.transform, false);

			Text text = this.currentAlert.GetComponent<Text>();
			text.text = alert.Message;

			DestroyAfterTime timeout = this.currentAlert.GetComponent<DestroyAfterTime>();
			timeout.time = alert.Timeout;

			if (alert.Callback != null)
			{
				MouseHandler[] components = this.currentAlert.GetComponents<MouseHandler>();

				// Picks the first MouseHandler if its button is Left and otherwise the second. The
				// prefab therefore needs at least two MouseHandler components whenever the first
				// one is not the left-button handler.
				MouseHandler mouseHandler = components[0].Button == UnityEngine.EventSystems.PointerEventData.InputButton.Left
					                            ? components[0]
					                            : components[1];

				mouseHandler.AssignCallback(alert.Callback);
			}
		}
	}
}
