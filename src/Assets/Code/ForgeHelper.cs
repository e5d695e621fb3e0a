using System.Text;
using Assets.Code.Persistence;
using BeardedManStudios.Network;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets
{
    /// <summary>
    /// Helpers for networked objects and for packing values into RPC byte arrays.
    /// </summary>
    public static class ForgeHelper
    {
        // Destroys a networked object on every peer; without a network session it is destroyed here only
        public static void NetworkDestroy(GameObject go)
        {
            if (go != null)
            {
                var behaviour = go.GetComponent<SimpleNetworkedMonoBehavior>();
                if (behaviour != null && Networking.PrimarySocket != null)
                    Networking.Destroy(behaviour);
                else
                    Object.Destroy(go);
            }
        }

        public static byte[] ConvertToByteArray<T>(T value)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, JsonHelpers.Settings));
        }

        public static T ConvertFromByteArray<T>(byte[] data)
        {
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data), JsonHelpers.Settings);
        }

        public static GameObject GetNetworkedGameObject(ulong id)
        {
            var behaviour = SimpleNetworkedMonoBehavior.Locate(id);
            return behaviour != null ? behaviour.gameObject : null;
        }
    }
}
