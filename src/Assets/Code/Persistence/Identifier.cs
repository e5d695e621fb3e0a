/*
 * Gives objects GUID strings as IDs, with a separate PrefabID for prefabs and fresh IDs generated
 * when objects wake.
 */
using System;
using UnityEngine;

namespace Assets.Code.Persistence
{
    public class Identifier : MonoBehaviour
    {
        public string ID;
        public string PrefabID;
        public bool IsPrefab;
        public bool IsSubPrefab;
        public bool IsChildID;

        public void GenerateID()
        {
            if (IsPrefab)
            {
                PrefabID = Guid.NewGuid().ToString();
            }
            else
            {
                ID = Guid.NewGuid().ToString();
            }
        }

        /// <summary>
        /// A prefab instance clears its flag before generating, so it receives a new ID instead of
        /// a new PrefabID; child-ID objects get a fresh ID on each Awake; all other objects keep
        /// their serialized ID.
        /// </summary>
        private void Awake()
        {
            if (IsPrefab)
            {
                IsPrefab = false;
                GenerateID();
            }
            else if(IsChildID)
            {
                GenerateID();
            }
        }

    }
}
