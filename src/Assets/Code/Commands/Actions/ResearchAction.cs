/*
 * Seats a kin at the research desk carrying this action and advances the research tree for a fixed
 * 120 seconds. The first Perform saves the kin's position, snaps it to the desk's sitting position
 * and starts the Researching coroutine. That coroutine adds 5 seconds to _elapsed at each step.
 * Later Performs only check _elapsed, and once it reaches 120 they move the kin back to standable
 * ground and finish. Kin, progress and the return spot are serialized. After loading a started
 * action, OnLateDeserialized restarts the coroutine and the research animation.
 */
using Assets.Code.Attributes;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Pathfinding;
using Assets.Code.Persistence;
using Assets.Code.Utility;
using Assets.Code.Utility.Mover;
using System.Collections;
using System.Runtime.Serialization;
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    /// <summary>
    /// Kin researches.
    /// </summary>
	public class ResearchAction : BaseAction
	{
		[SerializeField] private GameObject kin;
		[SerializeField] private Vector3 finishedPosition;

		private const float RESEARCH_SECONDS = 120f;
		private const float WAIT_INTERVAL = 5f;
		/// <summary>
		/// One WaitForSeconds instance is shared by every coroutine of every instance, so none of
		/// them allocates a new one.
		/// </summary>
		private static readonly WaitForSeconds _waiter = new WaitForSeconds(WAIT_INTERVAL);
		private Transform target;
		/// <summary>
		/// Serialized so that time already spent researching survives a save and load.
		/// </summary>
		[SerializeField]
		private float _elapsed;

		public override void Init ()
		{
			actionPriority = ActionPriority.Normal;
			actionType = ActionType.Research;
			moveToTarget = true;
			faceTarget = true;
			base.Init ();
		}

		public override string ActionAnimationName ()
		{
			return "Research";
		}

		[OnLateDeserialized]
		public void OnLateDeserialized (StreamingContext context)
		{
			// target is not serialized, so it is looked up again from the desk after loading.
			target = GetComponent<ResearchDesk>().SittingPosition;
			if (Started)
			{
				StartCoroutine(DelayedRestart());
				StartCoroutine(Researching());
			}
		}

		private IEnumerator DelayedRestart ()
		{
			// Waits one frame and then until the kin is active again before it restores the
			// animation and facing.
			yield return null;
			while (!kin.activeInHierarchy)
			{
				yield return null;
			}
			kin.GetComponent<ActionsTaken>().AddAction(ActionAnimationName(), true);
			var cs = kin.GetComponent<CharacterSteering>();
			cs.FaceDirection(target.forward);
		}

		//Don't know how else to move, we need to adjust the position and rotation
		private void MoveToChairPosition ()
		{
			finishedPosition = kin.transform.position;
			// Places the kin half a unit back on x and z from the sitting point.
			var pos = target.transform.position - new Vector3(0.5f, 0, 0.5f);
			kin.transform.position = pos;
			var cs = kin.GetComponent<CharacterSteering>();
			cs.FaceDirection(target.transform.forward);
			// Stuck fixing is turned off while the kin is seated and turned back on in
			// FinishedResearch.
			cs.ToggleFixingStuck(false);
		}

		private void FinishedResearch ()
		{
			kin.transform.position = DetermineFinishPosition(finishedPosition);
			kin.GetComponent<CharacterSteering>().ToggleFixingStuck(true);
		}

		/// <summary>
		/// Returns oldPos if its rounded cell is empty. Otherwise it scans cubes of growing radius
		/// (1, 2, ...) around that cell and returns the first cell that OnCube accepts together
		/// with the block beneath it.
		/// </summary>
		private Vector3 DetermineFinishPosition (Vector3 oldPos)
		{
			var mid = oldPos.VectorMidPointRound().ToCoordinate();
			var block = Engine.TerrainEntity[mid];
			if (block.Empty)
			{
				return oldPos;
			}
			int range = 1;
			bool found = false;
			Coordinate pos = mid;
			while (!found)
			{
				var iterator = new Utility.Mover.CubicIterator(new Coordinate(-range), new Coordinate(range));
				foreach (var newCoord in iterator)
				{
					pos = mid + newCoord;
					block = Engine.TerrainEntity[pos];
					var below = Engine.TerrainEntity[pos + Directions.Down];
					if (Engine.BlockManager.OnCube(block, below))
					{
						found = true;
						break;
					}
				}
				range++;
			}
			return pos.ToVector3();
		}


		public override bool Perform (Command commandComponent)
		{
			if (!Started)
			{
				kin = commandComponent.Performer;
				target = GetComponent<ResearchDesk>().SittingPosition;
				MoveToChairPosition();
				Started = true;
				_elapsed = 0;
				// The coroutine runs 120 / 5 = 24 steps before _elapsed reaches RESEARCH_SECONDS.
				StartCoroutine(Researching());
			}
			else if (_elapsed >= RESEARCH_SECONDS)
			{
				FinishedResearch();
				Finished = true;
			}

			return false;
		}

		private IEnumerator Researching ()
		{
			do
			{
				yield return _waiter;
				_elapsed += WAIT_INTERVAL;
				// Each step advances the research tree by the same 5 seconds added to _elapsed.
				ResearchTree.Instance.DoResearch(WAIT_INTERVAL);
			} while (_elapsed < RESEARCH_SECONDS);
		}

		public override void UpdatePerformDelay (GameObject performer)
		{
			performDelay = 60000f; //Don't go away. Ever.
		}
	}
}
