/*
 * Wraps an array of active-child coordinates so both Unity and Json.NET can serialize it. The
 * public empty constructor lets a deserializer create an instance, and the field stays null until
 * it is filled.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.UI.Selection
{
    [Serializable]
    internal class SelectionSnapshot
    {
        [SerializeField]
        [JsonProperty]
        private Coordinate[] activeChildren;

        [SerializeField]
        public SelectionSnapshot()
        {
        }

        internal SelectionSnapshot(Coordinate[] activeChildren)
        {
            this.activeChildren = activeChildren;
        }

        public Coordinate[] ActiveChildren
        {
            get { return activeChildren; }
        }
    }
}
