namespace Assets.Code.Persistence
{
    using System.Linq;
    using UnityEngine;

    class PersistenceItems : MonoBehaviour
    {
        /// <summary>
        /// Is actions serialized?
        /// </summary>
        public bool IncludeActions;

        /// <summary>
        /// Include all components for a game object.
        /// </summary>
        public bool IncludeAll;

        /// <summary>
        /// All components serialized.
        /// </summary>
        public Component[] Components;

        public void AddComponent(Component c)
        {
            Components = Components.Concat(new Component[] { c }).ToArray();
        }
    }
}
