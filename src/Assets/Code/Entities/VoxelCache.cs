/*
 * Serialized list of named byte arrays, looked up by name through a dictionary built on the first
 * GetData call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Code.Entities
{
    [CreateAssetMenu]
    public class VoxelCache : ScriptableObject
    {
        [SerializeField]
        List<DataItem> data;

        Dictionary<string, DataItem> dataLookup;

        public byte[] GetData(string name)
        {
            if(dataLookup == null)
            {
                // Built only once, so later list changes are not seen. Duplicate names make
                // ToDictionary throw, and an unknown name throws KeyNotFoundException.
                dataLookup = data.ToDictionary(d => d.Name, d => d);
            }

            return dataLookup[name].Data;
        }
    }

    [System.Serializable]
    public class DataItem
    {
        public string Name;
        public byte[] Data;
    }
}
