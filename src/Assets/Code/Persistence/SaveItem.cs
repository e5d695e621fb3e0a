/*
 * Pairs a GameObject with an integer order in a Unity-serializable record, exposing the order and
 * the object's name read-only.
 */
using System;
using UnityEngine;

namespace Assets.Code.Persistence
{
    [Serializable]
    class SaveItem
    {
        [SerializeField]
        int order;

        [SerializeField]
        public GameObject rootObject;

        public SaveItem(GameObject rootObject, int order)
        {
            this.rootObject = rootObject;
            this.order = order;
        }

        public int Order
        {
            get { return order; }
        }

        public string Name
        {
            // Read live on each call, so it follows renames of the object.
            get { return rootObject.name; }
        }
    }
}
