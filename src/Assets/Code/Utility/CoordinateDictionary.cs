using System;
using System.Collections.Generic;
using Assets.Code.Entities;
using UnityEngine;

// Wraps a dictionary to allow optimized lookup by negating the need for hashing. However, it does
// enforce restrictions on the input data such that all values must be a power of 2. 
[Serializable]
public class CoordinateDictionary
{
    [SerializeField]
    private int valueSize;
    [SerializeField]
    private Coordinate offset;
    [SerializeField]
    private int sizeMask;
    [SerializeField]
    private Func<Coordinate, Chunk> createNew;

    [SerializeField]
    private Dictionary<Coordinate, Chunk> dataStore = new Dictionary<Coordinate, Chunk>();

    // Initializes a new instance of the <see cref="CoordinateDictionary"/> class.
    public CoordinateDictionary(int maxSize, int valueSize, Func<Coordinate, Chunk> createNew)
    {
        if (!IsPowerOfTwo(maxSize) && !IsPowerOfTwo(valueSize))
        {
            throw new ArgumentException("maxSize and valueSize must be a power of 2");
        }

        this.valueSize = valueSize;
        this.offset = new Coordinate(maxSize / 2, maxSize / 2, maxSize / 2);
        // A shift count rather than a bit mask: log2 of valueSize. For example, valueSize 16 gives
        // 4, so x >> 4 maps 32..47 to cell 2.
        this.sizeMask = (int)Math.Log(valueSize, 2);

        this.createNew = createNew;
    }

    // Gets the <see cref="Chunk"/> with the specified key from the dictionary.
    public Chunk this[Coordinate position]
    {
        get
        {
            var key = ComputeOffset(position);

            Chunk result;
            var exists = dataStore.TryGetValue(key, out result);

            if (exists)
            {
                return result;
            }

            // An absent cell yields null rather than throwing.
            return null;
        }
    }

    public bool ChunkExists(Coordinate position)
    {
        var key = ComputeOffset(position);
        return dataStore.ContainsKey(key);
    }

    public bool TryGetChunk(Coordinate position, out Chunk result)
    {
        var key = ComputeOffset(position);
        return dataStore.TryGetValue(key, out result);
    }

    public void DeleteChunk(Coordinate pos)
    {
        var key = ComputeOffset(pos);
        if (dataStore.ContainsKey(key))
        {
            dataStore.Remove(key);
        }
    }

    // determines if we can hash this simply by performing a modulo against the size mask.
    private bool IsPowerOfTwo(int x)
    {
        return (x & (x - 1)) == 0;
    }

    // Computes the hash of a given key.
    private void ComputeOffset(Coordinate key, out int x, out int y, out int z)
    {
        Coordinate offsetCoord = key + offset;
        x = offsetCoord.X >> sizeMask;
        y = offsetCoord.Y >> sizeMask;
        z = offsetCoord.Z >> sizeMask;
    }

    /// <summary>
    /// Keys are cells valueSize wide on each axis, with no offset added. The arithmetic shift
    /// floors negatives, so -1 lands in cell -1.
    /// </summary>
    private Coordinate ComputeOffset(Coordinate key)
    {
        key.X = key.X >> sizeMask;
        key.Y = key.Y >> sizeMask;
        key.Z = key.Z >> sizeMask;

        return key;
    }

    public Coordinate GetPosition(Coordinate key)
    {
        int x, y, z;
        this.ComputeOffset(key, out x, out y, out z);

        // Gives the cell's lowest corner. With maxSize 256 and valueSize 16, X 37 becomes (37+128)
        // >> 4 = 10, minus 128/16 = 8, times 16 = 32.
        return (new Coordinate(x, y, z) - offset / valueSize) * valueSize;
    }

    public Dictionary<Coordinate, Chunk>.KeyCollection KeyCollection
    {
        get
        {
            return dataStore.Keys;
        }
    }

    /// <summary>
    /// createNew receives the caller's coordinate, not the cell key. Any later coordinate in an
    /// existing cell adds nothing.
    /// </summary>
    internal void CreateChunk(Coordinate c)
    {
        Coordinate key = ComputeOffset(c);
        if (!dataStore.ContainsKey(key))
        {
            dataStore.Add(key, createNew(c));
        }
    }
}
