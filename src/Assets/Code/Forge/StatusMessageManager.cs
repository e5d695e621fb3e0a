namespace Code.Forge
{
	using System.Collections.Generic;
	
	using UnityEngine;
	using UnityEngine.UI;

	using Assets.Code.Forge;

	/// <summary>
	/// This class provides a way to display messages to the player via the GUI system.
	/// Messages will display for a set time period, then fade to invisible.
	/// </summary>
	public class StatusMessageManager : MonoBehaviour
	{
		#region Private Fields
		/// <summary>
		/// Set by whichever instance ran Awake last, and null until one has.
		/// </summary>
		private static StatusMessageManager instance;

		[SerializeField] private GameObject messagePrefab;
		[SerializeField] private float messageTimeout = 5;
		[SerializeField] private float criticalTimeout = 30;
		private List<StatusMessage> messages = new List<StatusMessage>();
		#endregion

		#region Public Properties
		/// <summary>
		/// Provides accessor to this object.
		/// </summary>
		public static StatusMessageManager Instance
		{
			get { return instance; }
		}
		#endregion

		#region Private Methods
		private void Awake()
		{
			instance = this;
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Displays a message to the player.
		/// </summary>
		/// <param name="text">The text to display in the message.</param>
		/// <param name="importance">The message importance status.</param>
		public void DisplayMessage(string text, MessageImportance importance)
		{
			var go = Instantiate(messagePrefab);
			go.transform.SetParent(transform, false);
			// Index 0 puts the newest message first among this object's children.
			go.transform.SetSiblingIndex(0);
			var optionText = go.GetComponentInChildren<Text>();
			optionText.text = text;
			
			// Only Critical gets the longer timeout; every other importance uses messageTimeout.
			var time = importance == MessageImportance.Critical ? criticalTimeout : messageTimeout;

			messages.Add(new StatusMessage(go, optionText, time));
		}
		#endregion

		#region Unity Methods
		// Update is called once per frame
		private void Update()
		{
			if(messages.Count == 0)
				return;

			for(int i = 0; i < messages.Count; i++)
			{
				var msg = messages[i];
				msg.Update();
				if(msg.Finished)
				{
					// After RemoveAt the next message shifts into slot i, so i is stepped back to
					// avoid skipping it.
					messages.RemoveAt(i);
					Destroy(msg.msg);					
					--i;
					continue;
				}
			}
		}
		#endregion
	}

	/// <summary>
	/// Tracks one displayed message's remaining time and fades its text over the last three
	/// seconds.
	/// </summary>
	internal class StatusMessage
	{
		internal GameObject msg;
		private Text text;
		private float time;
		private Color orig;

		internal StatusMessage(GameObject msg, Text text, float timeOut)
		{
			this.msg = msg;
			this.text = text;
			this.time = timeOut;
			this.orig = text.color;
		}

		internal bool Finished
		{
			get;
			private set;
		}

		internal void Update()
		{
			time -= Time.deltaTime;
			// Clamped so the alpha below never goes negative.
			if(time < 0)
				time = 0;

			// Alpha stays 1 while more than 3 seconds remain, then falls linearly, e.g. 1.5
			// seconds left gives 0.5.
			text.canvasRenderer.SetAlpha((time > 3 ? 3 : time) / 3);
			
			if(time <= 0)
			{
				Finished = true;
			}
		}

		private static readonly Color transparent = new Color(0, 0, 0, 0);
	}
}
