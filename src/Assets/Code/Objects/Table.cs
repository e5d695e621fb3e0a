/*
 * Tracks which of a table's chairs are taken and hands out free ones in array order. While any
 * chair is reserved, the RemoveObject context action stays disabled, and it is re-enabled once
 * every chair is released. Each live table registers itself in the static allTables set.
 */
using Assets.Code.Commands.Actions;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Code.Objects
{
    public class Table : MonoBehaviour
    {
        [SerializeField]
        private GameObject[] chairs;
        [SerializeField]
        private bool[] inUse;
        ContextActions contextActions;

        private void Awake()
        {
            contextActions = GetComponent<ContextActions>();
            allTables.Add(this);
            // This replaces any serialized occupancy with an all-false array the same length as
            // chairs, so inUse[i] always tracks chairs[i]; chairs must be assigned before Awake
            // runs.
            inUse = new bool[chairs.Length];
        }

        private void OnDestroy()
        {
            allTables.Remove(this);
        }

        /// <summary>
        /// Reserves the lowest free index and returns true, or returns false with a null chair when
        /// every seat is taken. Each successful reservation disables removal again.
        /// </summary>
        public bool ReserveChair(out GameObject chair)
        {
            for(int i = 0; i < chairs.Length; i++)
            {
                if (!inUse[i])
                {
                    inUse[i] = true;
                    chair = chairs[i];
                    contextActions.DisableAction(ActionType.RemoveObject, "This table is currently in use");
                    return true;
                }
            }
            chair = null;
            return false;            
        }

        public void ReleaseChair(GameObject chair)
        {
            if(chair == null)
            {
                throw new System.InvalidOperationException("Returning a null chair!");
            }

            for (int i = 0; i < chairs.Length; i++)
            {
                if(chairs[i] == chair)
                {
                    inUse[i] = false;
                    // Removal is re-enabled only when no seat is reserved: with two chairs taken,
                    // releasing one keeps it disabled.
                    if (inUse.All(c => !c))
                    {
                        contextActions.EnableAction(ActionType.RemoveObject);
                    }
                    return;
                }
            }

            // Reached when the chair is not one of this table's chairs.
            throw new System.InvalidOperationException("Returning chair to wrong table!");
        }

        /// <summary>
        /// Holds every table between its Awake and OnDestroy.
        /// </summary>
        public static readonly HashSet<Table> allTables = new HashSet<Table>();
    }
}
