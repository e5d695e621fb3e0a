using System;
using System.Collections.Generic;

namespace Assets.Code.Library
{
    /// <summary>
    /// A dictionary that Unity's inspector would keep; here a plain dictionary.
    /// </summary>
    [Serializable]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
