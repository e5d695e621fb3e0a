/*
 * Pools mesh GameObjects on a stack. Instantiate pops a pooled object or builds a new one with a
 * MeshFilter and MeshRenderer. Return strips the other components, deactivates the object and
 * parents it under the pool. Initialize destroys whatever the pool holds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code.Library
{
    /// <summary>
    /// Keeps mesh GameObjects (a MeshFilter and a MeshRenderer) for reuse, so remeshing does not create and destroy objects.
    /// </summary>
    public class MeshPool : MonoBehaviour
    {
        private readonly Stack<GameObject> pool = new Stack<GameObject>();

        /// <summary>
        /// Empties the pool (when leaving a game).
        /// </summary>
        public void Initialize()
        {
            foreach (var go in pool)
            {
                if (go != null)
                    Destroy(go);
            }
            pool.Clear();
        }

        public GameObject Instantiate(string meshName)
        {
            GameObject go = null;
            // Pooled objects can be destroyed elsewhere and then compare equal to null; such
            // objects are popped and skipped.
            while (go == null && pool.Count > 0)
                go = pool.Pop();

            if (go == null)
            {
                go = new GameObject(meshName);
                go.AddComponent<MeshFilter>();
                go.AddComponent<MeshRenderer>();
            }
            else
            {
                go.name = meshName;
                go.SetActive(true);
            }

            return go;
        }

        public void Return(GameObject go)
        {
            if (go == null)
                return;

            foreach (var component in go.GetComponents<Component>())
            {
                // Only Transform, MeshFilter and MeshRenderer survive, so a reused object starts
                // with the same parts a new one gets.
                if (!(component is Transform || component is MeshFilter || component is MeshRenderer))
                    Destroy(component);
            }

            go.SetActive(false);
            go.transform.SetParent(transform, false);
            pool.Push(go);
        }
    }
}
