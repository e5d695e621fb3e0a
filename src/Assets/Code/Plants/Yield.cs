/*
 * Serializable block name and integer quantity, kept as public fields so serializers can read and
 * write them.
 */
using System;

namespace Assets.Code.Plants
{
    [Serializable]
    public class Yield
    {
        public string blockName;
        public int qty;
    }
}
