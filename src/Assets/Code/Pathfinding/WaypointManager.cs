/*
 * Holds a character's ordered waypoints, moves through them as the character reaches each one, and
 * mirrors the list over the network. The owner adds and clears waypoints and forwards each change
 * to other clients by RPC. A non-owner asks the server for the full state when it starts. Update
 * drives progress through AnalysePosition and raises TargetChangedEvent, then CompletedEvent.
 */
using System;
using System.Collections.Generic;
using Assets.Code.Attributes;
using Assets.Code.Forge;
using Assets.Code.Utility;
using BeardedManStudios.Network;
using UnityEngine;

namespace Assets.Code.Pathfinding
{
    public class WaypointManager : SimpleNetworkedMonoBehavior
    {
        [SerializeField]
        private List<Vector3> waypoints;
        /// <summary>
        /// Set once the last waypoint is reached; the Complete property also reads true whenever
        /// the list is empty.
        /// </summary>
        [SerializeField]
        private bool complete;
        /// <summary>
        /// Index of the waypoint being walked to; after the last waypoint is reached it stays on
        /// that last index.
        /// </summary>
        [SerializeField]
        private int currentTargetIndex = 0;

        private float dataRefreshDelay;

        private float dataRefreshTimer;

        private Health health;

        public event Action CompletedEvent;
        public event Action TargetChangedEvent;

        public int TotalTargets => waypoints.Count;

        public bool Complete => complete || waypoints.Count == 0;

        /// <summary>
        /// Reads as zero when the index is past the end of the list, as it is after Clear.
        /// </summary>
        public Vector3 Target => currentTargetIndex < waypoints.Count ? waypoints[currentTargetIndex] : Vector3.zero;

        public Vector3 PreviousTarget => currentTargetIndex == 0 ? Vector3.zero : waypoints[currentTargetIndex - 1];

        public Vector3 FinalDestination => waypoints.Count == 0 ? Vector3.zero : waypoints[waypoints.Count - 1];

        private void Awake()
        {
            waypoints = new List<Vector3>();

            currentTargetIndex = 0;
            complete = false;
            health = GetComponent<Health>();
        }

        protected override void NetworkStart()
        {
            base.NetworkStart();
            if (!IsOwner)
            {
                // A non-owner starts with an empty list and asks the server for the current state.
                RPC("RequestData", NetworkReceivers.Server);
            }
            else
            {
                // NextDouble returns a value in [0,1), so the delay falls in [5,20).
                dataRefreshDelay = (float)(5 + HelperMethods.Random.NextDouble()*15);
            }
        }

        [BRPC]
        private void RequestData()
        {
            // The request is answered only when there are waypoints; otherwise the requester keeps
            // its empty list.
            if(waypoints.Count > 0) 
                AuthoritativeRPC("SendData", OwningNetWorker, CurrentRPCSender, false, ForgeHelper.ConvertToByteArray(waypoints), currentTargetIndex, complete);
        }

        [BRPC]
        private void SendData(byte[] waypointData, int cti, bool c)
        {
            // Replaces the whole list and the progress state, discarding any local waypoints.
            waypoints = ForgeHelper.ConvertFromByteArray<List<Vector3>>(waypointData);
            currentTargetIndex = cti;
            complete = c;
        }
        

        private void Update()
        {
            // A sleeping character makes no progress and raises no events.
            if (health != null && health.Sleeping)
                return;

            if (Complete)
                return;
            
            
            if (TotalTargets > 0)
            {
                // When the last waypoint is reached, TargetChangedEvent fires before
                // CompletedEvent in the same frame.
                var changed = AnalysePosition(transform.position);
                if (changed)
                {
                    OnTargetChanged();
                }

                if (Complete)
                {
                    OnComplete();
                }
            }
            else if(!Complete)
            {
                AnalysePosition(transform.position);
            }
        }

        [BRPC]
        private void SyncPos(Vector3 pos)
        {
            transform.position = pos;
        }

        private void OnComplete()
        {
            if (CompletedEvent != null)
                CompletedEvent();
        }

        private void OnTargetChanged()
        {
            if (TargetChangedEvent != null)
                TargetChangedEvent();
        }

        [BRPC]
        public void AddWaypoint(Vector3 waypoint)
        {
            waypoints.Add(waypoint);
            complete = false;

            // Only the owner forwards the change, so a copy received on another client is applied
            // without being sent back.
            if (IsOwner)
            {
                RPC("AddWaypoint", NetworkReceivers.Others, waypoint);
            }
        }

        /// <summary>
        /// Advances when within 0.2 units of Target and returns true when the index moves. Past the
        /// end the index is clamped back: with three waypoints, reaching the third moves the index
        /// to 3, it is set back to 2, and complete is set.
        /// </summary>
        public bool AnalysePosition(Vector3 position)
        {
            if (complete)
                return false;
            bool changed = false;
            if (waypoints.Count == 0)
            {
                // An empty list counts as finished.
                complete = true;
                currentTargetIndex = 0;
            }
            else
            {
                var dist = (Target - position).magnitude;
                if (dist <= 0.2f)
                {
                    currentTargetIndex++;
                    if (currentTargetIndex >= waypoints.Count)
                    {
                        currentTargetIndex = waypoints.Count - 1;
                        complete = true;
                    }

                    changed = true;
                }
            }

            return changed;
        }

        [BRPC]
        public void Clear()
        {
            // complete is not reset here; Complete still reads true because the list is now empty,
            // and the next AddWaypoint clears the flag.
            waypoints.Clear();
            currentTargetIndex = 0;

            if (IsOwner)
            {
                RPC("Clear", NetworkReceivers.Others);
            }
        }
    }
}
