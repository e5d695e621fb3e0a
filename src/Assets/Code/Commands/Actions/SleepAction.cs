/*
 * Puts a kin to sleep through a four-state machine, moving one state forward on each Perform:
 * NotStarted, Sleeping, Waking, Awoken. The first call saves where the kin stood and snaps it into
 * its bed's KinHolder if it owns a bed. It also turns off stuck fixing and the tool, and drops
 * queued work other than sleep and eat. The Waking call grows the kin, sets fatigue and finishes
 * the action. It then moves the kin to a standable cell near the saved spot. The perform delay
 * jumps from 1 to 20000 once the action has started.
 */
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Forge;
using Assets.Code.Library;
using Assets.Code.Pathfinding;
using Assets.Code.UI.Speech;
using Assets.Code.Utility;
using Assets.Code.Utility.Mover;
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    /// <summary>
    /// Makes the kin go to sleep while standing at their bed
    /// </summary>
	public class SleepAction : BaseAction
	{
		/// <summary>
		/// Set only through SleepingInBed. It drives the bed speech and the missing-bed warning,
		/// while positioning and fatigue check KinInfo.HasBed instead.
		/// </summary>
		[SerializeField]
		private bool inBed = false;
		[SerializeField]
		private Vector3 awakePosition;
		
		/// <summary>
		/// Serialized so that a save mid-sleep resumes at the same step.
		/// </summary>
		[SerializeField]
		private SleepState state;
		private Transform holder;
		private SpeechManager sm;
		
		private enum SleepState { NotStarted, Sleeping, Waking, Awoken }
		
		public override void Init ()
		{
			actionPriority = ActionPriority.VeryHigh;
			actionType = ActionType.Sleep;
			faceTarget = false;
			moveToTarget = true;
			performDelay = 1f;
			base.Init ();
		}
		
		/// <summary>
		/// Uses SleepSimple for every state except Awoken, which idles.
		/// </summary>
		public override string ActionAnimationName()
		{
			string animName = "Idle";
			switch (state) {
				case SleepState.NotStarted:
				case SleepState.Sleeping:
				case SleepState.Waking:
					animName = "SleepSimple";
					break;
				case SleepState.Awoken:
					animName = "Idle";
					break;
			}
			return animName;
		}
		
		public bool InBed
		{
			get { return inBed; }
		}
		
		public void SleepingInBed()
		{
			inBed = true;
		}
		
		
		public override bool Perform (Command command)
		{
			switch (state) {
				case SleepState.NotStarted:
					PrepareForSleep(command);
					// Speaks about 10% of the time when the kin is marked as in bed.
					if (InBed && HelperMethods.Random.NextDouble() < 0.1) {
                        Speak(command, "SleepingInBed");
					}
					state = SleepState.Sleeping;
					break;
				case SleepState.Sleeping:
					state = SleepState.Waking;
					break;
				case SleepState.Waking:
					command.Performer.GetComponent<KinInfo>().Grow(false);
					state = SleepState.Awoken;
					WakeUp(command);
					break;
			}
			
			return false;
		}

		private void Speak(Command command, string text)
		{
		    // The SpeechManager is fetched on first use and cached for later calls.
		    if (sm == null)
		    {
		        sm = command.Performer.GetComponent<SpeechManager>();
		    }

		    sm.Say(text);
		}
		
		private void PrepareForSleep(Command command)
		{
			Started = true;
			
			var performer = command.Performer;
			awakePosition = performer.transform.position;
			
			var cs = performer.GetComponent<CharacterSteering>();
			var info = performer.GetComponent<KinInfo>();
			if (info.HasBed)
			{
				// Parenting to the holder and zeroing the local pose puts the kin exactly at the
				// holder. Reparenting to ObjectTracker then keeps that world pose, because
				// SetParent keeps world position by default.
				holder = info.OwnedBed.FindChild("KinHolder", true);
				performer.transform.SetParent(holder);
				performer.transform.localPosition = Vector3.zero;
				performer.transform.localRotation = Quaternion.identity;
				performer.FindRotationPoint().localRotation = Quaternion.identity;
				performer.transform.SetParent(Engine.ObjectTracker.transform);
				cs.FaceDirection(info.OwnedBed.FindRotationPoint().right);
			}
			cs.ToggleFixingStuck(false);
			performer.GetComponent<CommandQueue>().DisableTool();
			//Remove any work action other than eat since sleeping eats health.
			var q = performer.GetComponent<CommandQueue>();
			// Iterates a copy, so RemoveWork can change the queue without breaking the loop.
			var work = q.CommandWorkQueue.ToList();
			foreach (var wrk in work)
			{
				if (wrk.Action.ActionType != ActionType.Sleep && wrk.Action.ActionType != ActionType.Eat)
				{
					q.RemoveWork(wrk, false);
				}
			}
		}
		
		private void WakeUp(Command command)
		{
			var performer = command.Performer;
			
			var cs = performer.GetComponent<CharacterSteering>();
			cs.ToggleFixingStuck(true);
			// Fatigue and speech are handled before the kin is moved back to its awake position.
			SetFatigue(command);
			Finished = true;

			var info = performer.GetComponent<KinInfo>();
			if (!InBed) {
				ChatController.Instance.DisplayMessage(MessageImportance.Warning, info.FullName + " does not have a bed");
			} else {
				//zero out rotations for bed case
				performer.transform.localRotation = Quaternion.identity;
				performer.FindRotationPoint().localRotation = Quaternion.identity;
			}
			performer.transform.position = DetermineAwakePosition(awakePosition);
		}
		
		private void SetFatigue(Command command)
		{
			if (command.Performer != null) {
				var info = command.Performer.GetComponent<KinInfo>();
				var health = command.Performer.GetComponent<Health>();
				if (info.HasBed) {
					// A night in a bed restores fatigue to 1.0, while a night without one restores
					// it only to 0.6.
					health.Fatigue = 1.0f;
					if (HelperMethods.Random.NextDouble() < 0.1) {
						Speak(command, "WakeupInBed");
					}
				} else {
					health.Fatigue = 0.6f;
					//destroy bed chosen and remove from existence
					Object.Destroy(command.TargetObject);
					if (HelperMethods.Random.NextDouble() < 0.1) {
						Speak(command, "WakeupNoBed");
					}
				}
			}
		}
		
		/// <summary>
		/// Same search as in ResearchAction: oldPos if its cell is empty, otherwise the first
		/// OnCube cell in cubes of growing radius around it.
		/// </summary>
		private Vector3 DetermineAwakePosition(Vector3 oldPos)
		{
			var mid = oldPos.VectorMidPointRound().ToCoordinate();
			var block = Engine.TerrainEntity[mid];
			
			if (block.Empty) {
				return oldPos;
			}
			int range = 1;
			bool found = false;
			Coordinate pos = mid;
			
			while (!found) {
				var iterator = new CubicIterator(new Coordinate(-range), new Coordinate(range));
				foreach (var newCoord in iterator) {
					pos = mid + newCoord;
					block = Engine.TerrainEntity[pos];
					var below = Engine.TerrainEntity[pos + Directions.Down];
					if (Engine.BlockManager.OnCube(block, below)) {
						found = true;
						break;
					}
				}
				range++;
			}
			
			
			return pos.ToVector3();
		}

		public override void UpdatePerformDelay (GameObject performer)
		{
			// Integer values convert to float: 1 before sleep starts, 20000 while asleep.
			performDelay = Started ? 20000 : 1;
		}
	}
}
