/*
 * Tracks an object's hit points and destroys it across the network once damage brings them to zero
 * or below, e.g. total 10, three hits of 4 destroy it.
 */
using Assets.Code.Forge;
using UnityEngine;

namespace Assets.Code.Objects
{
    class Hitpoints : MonoBehaviour
    {
        [SerializeField]
        int _total;
        [SerializeField]
        int _current;

        void Awake()
        {
            // Any serialized current value is overwritten with the total here.
            _current = _total;
        }

        public void DoDamage(int points)
        {
            _current -= points;

            if (_current <= 0)
            {
                ForgeHelper.NetworkDestroy(gameObject);
            }
        }
    }
}
