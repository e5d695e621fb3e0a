/*
 * Serializable pair of a context-menu label and the UI prefab it opens, set in the Inspector and
 * read-only from other classes.
 */
using UnityEngine;

namespace Assets.Code.Objects {
    [System.Serializable]
    public class InterfaceDefinition
    {
        [SerializeField, Tooltip("This text will appear as is on the context menu")]
        string name;
        [SerializeField, Tooltip("The prefab UI to be launched if this option is clicked")]
        GameObject prefab;

        public string Name { get { return name; } private set { name = value; } }
        public GameObject Prefab { get { return prefab; } private set { prefab = value; } }
    }
}
