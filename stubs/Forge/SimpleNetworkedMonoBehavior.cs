// Stand-in for BeardedManStudios.Network.SimpleNetworkedMonoBehavior (Forge Networking; not available here).
// RPCs that reach the server or everyone run the named [BRPC] method on this object; Others reach nobody.
// As in Forge, an RPC goes through the message queue: it runs on the next frame, not inside the caller.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BeardedManStudios.Network
{
    public class SimpleNetworkedMonoBehavior : MonoBehaviour
    {
        [AttributeUsage(AttributeTargets.Method)]
        public class BRPC : Attribute
        {
        }

        private static ulong nextId = 1;

        public static Dictionary<ulong, SimpleNetworkedMonoBehavior> NetworkedBehaviors = new Dictionary<ulong, SimpleNetworkedMonoBehavior>();

        public ulong NetworkedId { get; private set; }
        public bool IsSetup { get; private set; }
        /// <summary>
        /// Always true in this stub, unlike Forge, where only the owning peer's copy is the owner.
        /// </summary>
        public bool IsOwner { get { return true; } }
        public NetworkingPlayer CurrentRPCSender { get; private set; }

        public NetWorker OwningNetWorker
        {
            get { return Networking.PrimarySocket; }
        }

        public static SimpleNetworkedMonoBehavior Locate(ulong id)
        {
            SimpleNetworkedMonoBehavior behavior;
            NetworkedBehaviors.TryGetValue(id, out behavior);
            return behavior;
        }

        internal void Setup()
        {
            NetworkedId = nextId++;
            NetworkedBehaviors[NetworkedId] = this;
            IsSetup = true;
            NetworkStart();
            Initialized();
        }

        internal virtual void Initialized()
        {
        }

        protected virtual void NetworkStart()
        {
        }

        protected virtual void OnDestroy()
        {
            if (IsSetup && Locate(NetworkedId) == this)
            {
                NetworkedBehaviors.Remove(NetworkedId);
            }
        }

        public void RPC(string methodName, NetworkReceivers receivers, params object[] args)
        {
            // Others and OthersBuffered are dropped in this stub, unlike Forge, which sends them
            // to every other connected peer.
            if (receivers == NetworkReceivers.Others || receivers == NetworkReceivers.OthersBuffered)
            {
                return;
            }
            var socket = Networking.PrimarySocket;
            if (receivers == NetworkReceivers.Server && socket != null && !socket.IsServer)
            {
                return;
            }
            Queue(methodName, args);
        }

        public void URPC(string methodName, NetworkReceivers receivers, params object[] args)
        {
            // Same as RPC in this stub; in Forge, URPC sends over the unreliable channel.
            RPC(methodName, receivers, args);
        }

        public void AuthoritativeRPC(string methodName, NetWorker socket, NetworkingPlayer player, bool runOnServer, params object[] args)
        {
            // With runOnServer false nothing happens in this stub, unlike Forge, which sends the
            // call to the given player.
            if (runOnServer)
            {
                Queue(methodName, args);
            }
        }

        private void Queue(string methodName, object[] args)
        {
            NetworkingManager.Instance.Queue(() =>
            {
                if (this != null)
                {
                    InvokeLocal(methodName, args);
                }
            });
        }

        private void InvokeLocal(string methodName, object[] args)
        {
            args = args ?? new object[0];
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object[] converted;
                    if (method.Name == methodName && method.IsDefined(typeof(BRPC), true) && TryConvert(method.GetParameters(), args, out converted))
                    {
                        var sender = CurrentRPCSender;
                        CurrentRPCSender = OwningNetWorker != null ? OwningNetWorker.Me : null;
                        try
                        {
                            method.Invoke(this, converted);
                        }
                        finally
                        {
                            CurrentRPCSender = sender;
                        }
                        return;
                    }
                }
            }
            Debug.LogError("No [BRPC] method " + methodName + " on " + GetType().Name + " takes these arguments");
        }

        private static bool TryConvert(ParameterInfo[] parameters, object[] args, out object[] converted)
        {
            converted = new object[args.Length];
            if (parameters.Length != args.Length)
            {
                return false;
            }
            for (int i = 0; i < args.Length; i++)
            {
                var type = parameters[i].ParameterType;
                if (args[i] == null || type.IsInstanceOfType(args[i]))
                {
                    converted[i] = args[i];
                }
                else if (args[i] is IConvertible && typeof(IConvertible).IsAssignableFrom(type) && !(args[i] is string) && type != typeof(string))
                {
                    converted[i] = Convert.ChangeType(args[i], type);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }
    }
}
