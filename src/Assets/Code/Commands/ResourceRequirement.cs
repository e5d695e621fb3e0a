/*
 * Describes a required quantity of blocks, identified either by exact block name or by category.
 * The mode is fixed when the object is constructed, and display, matching and cloning each switch
 * on it.
 */
using System;
using static Assets.Code.Utility.Engine;
using Assets.Code.BlockData;
using UnityEngine;

namespace Assets.Code.Commands
{
    [Serializable]
    public class ResourceRequirement
    {
        public string Name;
        public string Category;
        public int Quantity;
        [SerializeField] private ResourceMode mode;

        /// <summary>
        /// Only one of Name or Category is filled, depending on the flag; the other stays null.
        /// </summary>
        public ResourceRequirement(string name, bool category, int qty)
        {
            if (category)
            {
                mode = ResourceMode.Category;
                Category = name;
            }
            else
            {
                mode = ResourceMode.Name;
                Name = name;
            }

            Quantity = qty;
        }

        /// <summary>
        /// The block ID is converted to its definition's name, so the result is a name-mode
        /// requirement.
        /// </summary>
        public ResourceRequirement(ushort id, int qty)
             : this(BlockManager.GetDefinition(id).Name, false, qty)
        {
        }

        private ResourceRequirement()
        {
        }

        public ushort ID
        {
            // Resolved from Name on each call; in category mode Name is null.
            get { return BlockManager.GetDefinition(Name).BlockID; }
        }

        public ResourceMode Mode
        {
            get { return mode; }
        }

        public override string ToString()
        {
            switch (Mode)
            {
                case ResourceMode.Name:
                    return Name;
                case ResourceMode.Category:
                    return Category;
                default:
                    throw new NotImplementedException("Undefined ResourceRequirement Mode");
            }
        }

        /// <summary>
        /// Name mode compares the definition's name and category mode compares its category; exact
        /// string equality is required in both.
        /// </summary>
        public bool IsMatch(BlockDefinition bd)
        {
            switch (Mode)
            {
                case ResourceMode.Name:
                    return bd.Name == Name;
                case ResourceMode.Category:
                    return bd.Category == Category;
                default:
                    throw new InvalidOperationException("ResourceMode");
            }
        }

        /// <summary>
        /// Keeps the mode and its name or category but takes a new quantity; for example, cloning a
        /// category requirement with 3 gives the same category with Quantity 3.
        /// </summary>
        public ResourceRequirement Clone(int qty)
        {
            switch (Mode)
            {
                case ResourceMode.Name:
                    return new ResourceRequirement(Name, false, qty);
                case ResourceMode.Category:
                    return new ResourceRequirement(Category, true, qty);
                default:
                    throw new InvalidOperationException("ResourceMode");
            }
        }
    }
}
