using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code.Utility
{
    /// <summary>
    /// A list of game objects (such as a command's workers) raising an event as it changes.
    /// </summary>
    [Serializable]
    public class ObservableGameObjectCollection : IEnumerable<GameObject>
    {
        private readonly List<GameObject> items = new List<GameObject>();

        public event Action CollectionChanged;

        public ObservableGameObjectCollection()
        {
        }

        /// <summary>A collection of these objects: how Json.NET reads a saved one back.</summary>
        public ObservableGameObjectCollection(IEnumerable<GameObject> gameObjects)
        {
            items.AddRange(gameObjects);
        }

        public int Count
        {
            get { return items.Count; }
        }

        public void Add(GameObject go)
        {
            items.Add(go);
            Changed();
        }

        public bool Remove(GameObject go)
        {
            if (!items.Remove(go)) return false;
            Changed();
            return true;
        }

        public bool Contains(GameObject go)
        {
            return items.Contains(go);
        }

        private void Changed()
        {
            if (CollectionChanged != null) CollectionChanged();
        }

        public IEnumerator<GameObject> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
