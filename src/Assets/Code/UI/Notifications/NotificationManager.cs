/*
 * Shows toast notifications under this object and fires designer-configured timed notifications
 * once enough real time has passed. Every updateNofiticationsTime seconds of unscaled time, Update
 * destroys toasts that have been deactivated. It then checks each timed notification that is
 * enabled and not yet triggered. AddNotification skips any message text already shown, so a given
 * text appears at most once for the manager's lifetime, even after its toast is gone. Unscaled
 * time keeps both clocks running when timeScale is zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Library;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI.Notifications
{
	public class NotificationManager : MonoBehaviour
	{
		[SerializeField]
		private TimedNotification[] timedNotifications;

		[JsonIgnore]

		[SerializeField]
		private GameObject notificationPrefab;

		[SerializeField]
		private float updateNofiticationsTime = 5.0f;

		[SerializeField]
		private float totalElapsedTime;

		[SerializeField]
		private float elapsed = 0.0f;

		private List<GameObject> notifications = new List<GameObject>();

		[SerializeField]
		private List<string> existingNotifications = new List<string>();

		[SerializeField]
		private bool newNotifications = false;

		private void Update()
		{
			this.elapsed += Time.unscaledDeltaTime;
			this.totalElapsedTime += Time.unscaledDeltaTime;

			if (this.elapsed >= this.updateNofiticationsTime)
			{
				// Reset this here to prevent a mid Update() call exception.
				this.elapsed = 0f;

				// Inactive toasts count as finished. They are gathered into a separate list first
				// so that notifications is not modified while it is being enumerated.
				List<GameObject> finishedToasts =
					this.notifications.Where(n => n.activeSelf == false)
					    .ToList();

				finishedToasts.ForEach(Destroy);
				finishedToasts.ForEach(i => this.notifications.Remove(i));

				if (timedNotifications != null)
				{
					foreach (TimedNotification notification in this.timedNotifications)
					{
						if (notification.Triggered)
						{
							continue;
						}

						if (!notification.Enabled)
						{
							continue;
						}

						// Checks run only at each interval. For example, with NotifyTime 12 and a
						// 5-second interval, this fires at the check near 15 s.
						if (this.totalElapsedTime >= notification.NotifyTime)
						{
							this.AddNotification(notification.Heading, notification.Message);
							// Triggered is set even when AddNotification skipped the text as a
							// duplicate, so the entry is never retried.
							notification.Triggered = true;
						}
					}
				}

				// AddNotification sets this flag, and it is cleared again at the next check.
				if (this.newNotifications)
				{
					this.newNotifications = false;
				}
			}
		}

		private void AddNotification(string heading, string text)
		{
			if (!this.existingNotifications.Contains(text))
			{
				GameObject toast = Instantiate(this.notificationPrefab);
				// The prefab needs children named BodyText and HeadingText, each with a Text
				// component on it or below it.
				Transform body = toast.FindChild("BodyText", true);
				body.GetComponentInChildren<Text>().text = text;

				Transform header = toast.FindChild("HeadingText", true);
				header.GetComponentInChildren<Text>().text = heading;

				toast.transform.SetParent(this.transform, false);
				this.notifications.Add(toast);
				this.existingNotifications.Add(text);
				this.newNotifications = true;
			}
		}

		[Serializable]
		public class TimedNotification
		{
			[SerializeField]
			private float notifyTime;

			[SerializeField]
			private string heading;

			[TextAreaAttribute]
			[SerializeField]
			private string message;

			public bool Triggered;

			[SerializeField]
			private bool enabled = true;

			public TimedNotification(float notifyTime, string message, string heading)
			{
				this.notifyTime = notifyTime;
				this.message = message;
				this.heading = heading;
			}

			public string Message
			{
				get
				{
					return this.message;
				}
			}

			public string Heading
			{
				get
				{
					return this.heading;
				}
			}

			public float NotifyTime
			{
				get
				{
					return this.notifyTime;
				}
			}

			public bool Enabled
			{
				get
				{
					return this.enabled;
				}
			}
		}
	}
}
