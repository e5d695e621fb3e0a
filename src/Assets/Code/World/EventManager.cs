using System.Collections.Generic;
using System.Linq;
using Assets.Code.Game;
using BeardedManStudios.Network;
using UnityEngine;

namespace Assets.Code.World
{
	/// <summary>
	/// Runs every world event (each BaseEvent subclass): checks once a second whether it should start or finish,
	/// and fires the triggered ones each frame. Only the server runs events.
	/// </summary>
	public class EventManager : MonoBehaviour
	{
		public static EventManager Instance { get; private set; }

		public float CheckIntervalSeconds = 1f;

		private readonly List<BaseEvent> events = new List<BaseEvent>();
		private float elapsed;

		private void Awake()
		{
			Instance = this;
			var eventTypes = typeof(BaseEvent).Assembly.GetTypes()
				.Where(t => t.IsSubclassOf(typeof(BaseEvent)) && !t.IsAbstract);
			foreach (var type in eventTypes)
			{
				events.Add((BaseEvent)System.Activator.CreateInstance(type));
			}
		}

		private void OnDestroy()
		{
			if (Instance == this)
				Instance = null;
		}

		public bool IsEventActive<T>() where T : BaseEvent
		{
			return events.Any(e => e is T && e.IsTriggered);
		}

		private void Update()
		{
			if (!GameManager.SceneReady || (Networking.PrimarySocket != null && !Networking.PrimarySocket.IsServer))
				return;

			elapsed += Time.deltaTime;
			var check = elapsed >= CheckIntervalSeconds;
			if (check)
				elapsed = 0f;

			foreach (var e in events)
			{
				if (!e.IsTriggered)
				{
					if (check)
						e.DoTrigger();
				}
				else
				{
					e.Fire();
					if (check)
						e.DoFinish();
				}
			}
		}
	}
}
