/*
 * Networked bed that records which GameObject owns it and keeps that owner in step across peers.
 * On network start, non-owners ask the server, and the server replies only to the asker with the
 * owner's networked id. An owner that assigns a new owner sends the id to the others. Each
 * receiver turns the id back into an object and stores it. Update also makes sure an
 * AssignBedAction component exists.
 */
using Assets.Code.Commands.Actions;
using Assets.Code.Forge;
using UnityEngine;

namespace Assets.Code.Objects
{
    public class Bed : BeardedManStudios.Network.SimpleNetworkedMonoBehavior
    {
        [SerializeField]
        private GameObject owner;

        private float elapsed = 0f;

#region Properties

        public GameObject Owner { get { return owner; } }

        public bool HasOwner { get { return owner != null; } }

#endregion

        protected override void NetworkStart()
        {
            base.NetworkStart();

            if (!this.IsOwner)
            {
                RPC("GetOwner", BeardedManStudios.Network.NetworkReceivers.Server);
            }
        }

        [BRPC]
        void GetOwner()
        {
            if (owner != null)
            {
                // The reply goes only to CurrentRPCSender. If the server has no owner yet, it
                // sends nothing.
                AuthoritativeRPC(
                    "AssignOwnerNetworked",
                    OwningNetWorker,
                    CurrentRPCSender,
                    false,
                    owner.GetComponent<BeardedManStudios.Network.SimpleNetworkedMonoBehavior>().NetworkedId);
            }
        }

        /// <summary>
        /// newOwner must carry a SimpleNetworkedMonoBehavior when this peer is the owner, because
        /// its NetworkedId is what gets sent.
        /// </summary>
        public void AssignOwner(GameObject newOwner)
        {
            owner = newOwner;

            if (IsOwner)
            {
                RPC(
                    "AssignOwnerNetworked",
                    BeardedManStudios.Network.NetworkReceivers.Others, 
                    newOwner.GetComponent<BeardedManStudios.Network.SimpleNetworkedMonoBehavior>().NetworkedId);
            }
        }

        [BRPC]
        private void AssignOwnerNetworked(ulong id)
        {
            var owner = ForgeHelper.GetNetworkedGameObject(id);

            AssignOwner(owner);
        }

        public void Update()
        {
            elapsed += Time.deltaTime;

            // Resetting elapsed means the component check runs about once per second instead of
            // every frame.
            if (elapsed > 1f)
            {
                elapsed = 0.0f;

                if (GetComponent<AssignBedAction>() == null)
                {
                    gameObject.AddComponent<AssignBedAction>();
                }

            }
        }
    }
}
