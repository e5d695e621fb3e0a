// Stand-in for BeardedManStudios.Network.NetworkedMonoBehavior (Forge Networking; not available here).
// With no other peer, nothing is ever sent: the sync settings and network variables are only kept.
using System;

namespace BeardedManStudios.Network
{
    public class NetworkedMonoBehavior : SimpleNetworkedMonoBehavior
    {
        [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
        public class NetSync : Attribute
        {
        }

        public enum SerializeVector3Properties
        {
            None,
            XYZ
        }

        public SerializeVector3Properties serializePosition = SerializeVector3Properties.XYZ;
        public SerializeVector3Properties serializeRotation = SerializeVector3Properties.XYZ;
        public SerializeVector3Properties serializeScale = SerializeVector3Properties.XYZ;

        /// <summary>Milliseconds between two sends of the synced values.</summary>
        public float NetworkTimeDelay;

        public bool IsServerOwner
        {
            get { return IsOwner && (OwningNetWorker == null || OwningNetWorker.IsServer); }
        }

        protected void AddNetworkVariable(Func<object> getter, Action<object> setter)
        {
            // No other peer reads or writes the variable.
        }

        internal override void Initialized()
        {
            NetworkInitialized();
        }

        protected virtual void NetworkInitialized()
        {
        }
    }
}
