/*
 * Sends terrain edits and object creation or moves from a client to the server over Forge RPCs.
 * Each public Request method packs its Coordinates into byte arrays and calls an RPC on the
 * server. The server's BRPC handler unpacks them and applies the change through Engine's terrain
 * or object manager. Awake stores the component in a static field, so Instance stays null until a
 * helper has awoken.
 */
using UnityEngine;
using BeardedManStudios.Network;
using Assets.Code.Entities;
using Assets.Code.Utility;
using Assets.Code.Objects;
using Assets.Code.Game;
using System.Linq;

namespace Assets.Code.Forge
{
    public class NetworkedInstanceHelper : SimpleNetworkedMonoBehavior
    {
        private static NetworkedInstanceHelper instance;

        public static NetworkedInstanceHelper Instance
        {
            get { return instance; }
        }

        private void Awake()
        {
            instance = this;
        }

        public void RequestBlockChange(Coordinate loc, ushort id)
        {
            // BlockChangeRpc rebuilds the Coordinate from this byte array with
            // ConvertFromByteArray.
            RPC("BlockChangeRpc", NetworkReceivers.Server, ForgeHelper.ConvertToByteArray(loc), id);
        }

        [BRPC]
        void BlockChangeRpc(byte[] data, ushort id)
        {
            var loc = ForgeHelper.ConvertFromByteArray<Coordinate>(data);
            Engine.TerrainEntity[loc] = new Block(id);
        }

        public void RequestFinished(CoordinateRange range, UpdateInfo ui)
        {
            // UpdateInfo travels as an int and FinishedRpc casts it back, so both sides must share
            // the same enum values.
            RPC("FinishedRpc", NetworkReceivers.Server, ForgeHelper.ConvertToByteArray(range.Min),
                ForgeHelper.ConvertToByteArray(range.Max), (int)ui);
        }

        [BRPC]
        void FinishedRpc(byte[] sData, byte[] eData, int ui)
        {
            var start = ForgeHelper.ConvertFromByteArray<Coordinate>(sData);
            var end = ForgeHelper.ConvertFromByteArray<Coordinate>(eData);
            var _ui = (UpdateInfo) ui;
            Engine.TerrainEntity.FinishedModifying(start, end, _ui);
        }

        public void RequestCreateObject(ushort id, Coordinate pos, int rot)
        {
            RPC("ServerCreateObjectRpc", NetworkReceivers.Server, id, ForgeHelper.ConvertToByteArray(pos), rot);
        }
        
        [BRPC]
        void ServerCreateObjectRpc(ushort id, byte[] data, int rot)
        {
            var pos = ForgeHelper.ConvertFromByteArray<Coordinate>(data);
            CreateObject(id, pos, rot);
        }

        private static void CreateObject(ushort id, Coordinate pos, int rotation)
        {
            var prefab = Engine.ObjectManager.GetPrefab(new Block(id));
            // Prefabs registered with NetworkingManager are spawned for all receivers and
            // buffered. Any other prefab is instantiated only locally.
            if (NetworkingManager.Instance.NetworkInstantiates.Contains(prefab))
            {
                Networking.Instantiate(
                    prefab, NetworkReceivers.AllBuffered, behavior =>
                    {
                        var go = behavior.gameObject;
                        ConfigObject(pos, go, rotation);
                    });
            }
            else
            {
                var go = Instantiate(prefab);
                ConfigObject(pos, go, rotation); 
            }
        }

        private static void ConfigObject(Coordinate pos, GameObject go, int rotation)
        {
            Engine.ObjectTracker.TrackObject(go);
            go.transform.position = pos.ToVector3();
            // The rotation is normalized to 0–359. In C#, -450 % 360 gives -90, and adding 360
            // gives 270. A value of 720 becomes 0.
            rotation %= 360;
            if (rotation < 0)
            {
                rotation += 360;
            }
            HelperMethods.Rotate(go, rotation);
            if (GameManager.GameMode == GameMode.PrefabEditor)
            {
                Engine.ConvertToDummyObject(go, typeof(BoxCollider), typeof(EntityVolume), typeof(ObjectDetails));
            }
        }

        [BRPC]
        public void MoveObject(ulong id, Vector3 pos, int rotation)
        {
            var go = NetworkedBehaviors[id].gameObject;
            // The owner applies the move and re-enables EntityVolume. Any other peer forwards the
            // same arguments to the server. Unlike ConfigObject, this path does not normalize the
            // rotation.
            if (this.IsOwner)
            {
                go.transform.position = pos;
                HelperMethods.Rotate(go, rotation);
                var ev = go.GetComponent<EntityVolume>();
                if (ev != null) ev.enabled = true;
            }
            else
            {
                RPC("MoveObject", NetworkReceivers.Server, id, pos, rotation);
            }
        }
    }
}
