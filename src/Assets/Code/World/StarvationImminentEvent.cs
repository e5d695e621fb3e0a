/*
 * Compares stored food against the number of kin. When food falls short, it posts a critical chat
 * warning, removes non-food work from every kin's command queue and marks the event triggered.
 * While triggered, Fire repeats the warning each minute. Every ten seconds it also picks a random
 * open spot near the cooking object closest to the world origin. Kin not busy with work that
 * ValidDuringStarvation accepts walk there, or speak a warning once near it. DoFinish announces
 * recovery and clears the trigger once meals again cover every kin.
 */
namespace Assets.Code.World
{
	using System.Linq;

	using Attributes;
	using Commands;
	using Commands.Actions;
	using Entities;
	using Forge;
	using Library;
	using Objects;
	using Plants;
	using Pathfinding;
	using UI.Speech;
	using Utility;
	using Zones;

	using UnityEngine;

	public class StarvationImminentEvent : BaseEvent
	{
		private float _speechTimer;
		private float _lastElapsed;
		/// <summary>
		/// Sum of speech intervals since triggering; below 60 a kin may speak every 5 seconds,
		/// after that only every 60.
		/// </summary>
		private float _totalElapsed;

		private float _messageElapsed;

		/// <summary>
		/// Half of this (4) bounds the random search square on X and Z, and the full value is the
		/// arrival radius compared in squared form (64).
		/// </summary>
		private int _maxCongregationRange = 8;
		private float _congregateTimer;

		public StarvationImminentEvent() {}

		public override void DoTrigger()
		{
			if (IsTriggered)
			{
				return;
			}
			if (!this.IsThereEnoughMeals())
			{
				DisplayLowFoodMessage();
				this.IsTriggered = true;
				// Reset so the faster speech rate applies during the first minute.
				_totalElapsed = 0;
				this.CancelUnimportantWork();
			}
		}

		private void CancelUnimportantWork()
		{
			foreach (var kin in KinInfo.AllKin)
			{
				var cq = kin.GetComponent<CommandQueue>();
				cq.RemoveWork(new ActionType[] { ActionType.Chop, ActionType.Mine, ActionType.Plant, ActionType.Quarry, ActionType.Shear, ActionType.Till, ActionType.CraftItem });
				// Herd and Operate are judged per command through ValidDuringStarvation instead of
				// by type alone.
				cq.RemoveWork(ValidDuringStarvation, new [] { ActionType.Herd, ActionType.Operate });
			}
		}

		public static bool ValidDuringStarvation(Command command)
		{
			switch (command.Action.ActionType)
			{
				case ActionType.Herd:
					// A herd is kept only when the animal's assigned zone is a hunting zone; First
					// throws if no zone manager has that name.
					return AnimalZoneManager.ZoneManagers.First(z => z.ZoneName == command.Action.gameObject.GetComponent<AnimalInfo>().AssignedZone).Hunting;
				case ActionType.Operate:
					return command.TargetObject.GetComponent<ObjectDetails>().ObjectType == "Cooking";
				case ActionType.Chop:
				case ActionType.Mine:
				case ActionType.Plant:
				case ActionType.Till:
				case ActionType.CraftItem:
				case ActionType.Shear:
				case ActionType.Quarry:
					return false;
				default:
					return true;
			}
		}

		private bool IsThereEnoughMeals()
		{
			// Raw food counts nutrition value divided by 100 per unit; for example, 30 raw units
			// at 50 give 15 meals, enough for 15 kin.
			float total = ComputeMeals(MealType.Basic) + ComputeMeals(MealType.Gourmet) + ComputeMeals(MealType.Raw);
			return total >= KinInfo.AllKin.Count;
		}

		public override void Fire()
		{
			this._speechTimer += Time.time - _lastElapsed;
			this._messageElapsed += Time.time - _lastElapsed;
			_lastElapsed = Time.time;

			if (this._messageElapsed >= 60)
			{
				this._messageElapsed = 0;
				DisplayLowFoodMessage();
			}

			// Advances by the frame delta, unlike the Time.time difference used for the speech and
			// message timers.
			_congregateTimer += Time.deltaTime;
			if (_congregateTimer >= 10.0f)
			{
				_congregateTimer = 0.0f;
				if (FindPlaceToCongregate(out var pos))
				{
					// Random order so a different kin tends to be the one that speaks.
					foreach (var kin in KinInfo.AllKin.OrderBy(k => System.Guid.NewGuid()))
					{
						var cq = kin.GetComponent<CommandQueue>();
						if (cq.CurrentCommand != null && cq.CurrentCommand.Action != null && ValidDuringStarvation(cq.CurrentCommand))
						{
							continue;
						}

						// A kin at offset (6, 0, 6) has squared distance 72, above 64, so it is
						// sent toward the gathering.
						if ((kin.transform.position.ToCoordinate() - pos).LengthSquared() > _maxCongregationRange * _maxCongregationRange)
						{
							var wpManager = kin.GetComponent<WaypointManager>();
							// Repaths only when the kin has no active route or its route ends
							// outside the radius.
							if (wpManager.Complete || (wpManager.FinalDestination.ToCoordinate() - pos).LengthSquared() > _maxCongregationRange * _maxCongregationRange)
							{
								var pathing = kin.GetComponent<Pathfinder>();
								if (!pathing.IsPathing)
								{
									pathing.PathTo(FindPlaceNearCongregation(pos), false);
								}
							}
						}
						else if ((_totalElapsed < 60 && _speechTimer >= 5.0f) || (_speechTimer >= 60.0f))
						{
							_totalElapsed += _speechTimer;
							_speechTimer = 0.0f;
							var speechManager = kin.GetComponent<SpeechManager>();
							speechManager.Say("StarvationSoon");
						}
					}
				}
			}
		}

		private static void DisplayLowFoodMessage()
		{
			ChatController.Instance.DisplayMessage(MessageImportance.Critical, "Food storage very low! Get some food soon!");
		}

		private Coordinate FindPlaceNearCongregation(Coordinate congregatePos)
		{
			// Zero Y keeps the search flat; height comes from the top terrain block at each
			// column.
			var square = new Coordinate(1, 0, 1);
			var it = new CubicIterator(-square * (_maxCongregationRange / 2), square * (_maxCongregationRange / 2))
				.OrderBy(c => System.Guid.NewGuid());

			foreach (var point in it)
			{
				var np = point + congregatePos;
				if (HelperMethods.FindTopTerrainBlock(np.X, np.Z, out var topBlock))
				{
					var blockAbove = topBlock + Coordinate.Up;
					// A spot needs empty space above a solid top block and must be pathable.
					if (Engine.TerrainEntity[blockAbove].Empty)
					{
						if (!Engine.TerrainEntity[topBlock].Empty && BlockReserve.Instance.IsPathable(blockAbove))
						{
							return blockAbove;
						}
					}
				}
			}

			// Falls back to the gathering point itself when no nearby spot qualifies.
			return congregatePos;
		}

		bool FindPlaceToCongregate(out Coordinate pos)
		{
			var cookingObjects = Engine.ObjectManager.GetNameOrTypeInstances("Cooking");
			var centerPos = Coordinate.Zero;
			if (cookingObjects.Count > 0)
			{
				// Centres on the cooking object nearest the world origin, or on the origin when
				// none exists.
				centerPos = cookingObjects.OrderBy(c => c.transform.position.sqrMagnitude).First().transform.position.ToCoordinate();
			}

			var square = new Coordinate(1, 0, 1);
			var it = new CubicIterator(-square * (_maxCongregationRange / 2), square * (_maxCongregationRange / 2))
				.OrderBy(c => System.Guid.NewGuid());

			foreach (var point in it)
			{
				var np = point + centerPos;
				if (HelperMethods.FindTopTerrainBlock(np.X, np.Z, out var topBlock))
				{
					var blockAbove = topBlock + Coordinate.Up;
					if (Engine.TerrainEntity[blockAbove].Empty)
					{
						if (!Engine.TerrainEntity[topBlock].Empty && BlockReserve.Instance.IsPathable(blockAbove))
						{
							pos = blockAbove;
							return true;
						}
					}
				}
			}

			// With no spot found, Fire sends and prompts no one this cycle.
			pos = Coordinate.Zero;
			return false;
		}

		public override void DoFinish()
		{
			if (this.IsThereEnoughMeals())
			{
				ChatController.Instance.DisplayMessage(MessageImportance.Informational, "Food storage is now at minimum sustainable level");
				int counter = 0;
				foreach (var kin in KinInfo.AllKin.OrderBy(k => System.Guid.NewGuid()))
				{
					var speechManager = kin.GetComponent<SpeechManager>();
					speechManager.Say("StarvationOver");
					counter++;

					// At most two kin announce the end of the shortage.
					if (counter >= 2)
					{
						break;
					}
				}
				// Stays triggered while meals remain short, so Fire keeps running.
				IsTriggered = false;
			}
		}

		private float ComputeMeals(MealType mealType)
		{
			float total = 0;

			// Food items are split by the meal type recorded in the food database.
			var items = Engine.GlobalInventory.PeekItems("Food")
				.Where(f => Engine.FoodRegister.FoodDatabase[f.Block].mealType == mealType)
				.ToArray();

			switch (mealType)
			{
				case MealType.Raw:
					total = items.Sum(f => f.Quantity * Engine.FoodRegister.FoodDatabase[f.Block].nV) / 100.0f;
					break;
				case MealType.Basic:
				case MealType.Gourmet:
					total = items.Sum(f => f.Quantity);
					break;
			}

			return total;
		}
	}
}
