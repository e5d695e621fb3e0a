/*
 * Holds one block type's identity and display data: numeric ID, internal name, friendly name,
 * category, item type, and either a custom material or a flat colour. The two constructors decide
 * which of material or colour is set. Description and transparency start at their defaults and are
 * assigned through properties afterward.
 */
using System;
using UnityEngine;

namespace Assets.Code.BlockData
{
    [Serializable]
    public class BlockDefinition
    {
        /// <summary>
        /// Fully transparent black, the default value of a Color field.
        /// </summary>
        private static readonly Color EmptyColour = new Color(0f, 0f, 0f, 0f);

        [SerializeField]
        private ushort blockID;

        [SerializeField]
        private string name;

        [SerializeField]
        private string friendlyName;

        [SerializeField]
        private string description;

        [SerializeField]
        private Color colour;

        [SerializeField]
        private Material customMaterial;

        /// <summary>
        /// Free-form category text; the grazing code compares it to Grass.
        /// </summary>
        [SerializeField]
        private string category;

        [SerializeField]
        private ItemType itemType;

        [SerializeField]
        private bool transparent;

        /// <summary>
        /// Material variant: colour stays transparent black, so Coloured reports false.
        /// </summary>
        internal BlockDefinition(ushort id, string name, string category, ItemType itemType, Material material)
        {
            this.blockID = id;
            this.name = name;
            this.category = category;
            // The friendly name starts equal to the internal name until it is replaced through the
            // setter.
            this.FriendlyName = name;
            this.itemType = itemType;
            this.customMaterial = material;
        }

        /// <summary>
        /// Colour variant: customMaterial stays null, and Coloured is true unless transparent black
        /// is passed.
        /// </summary>
        internal BlockDefinition(ushort id, string name, string category, ItemType itemType, Color colour)
        {
            this.blockID = id;
            this.name = name;
            this.category = category;
            this.FriendlyName = name;
            this.colour = colour;
            this.itemType = itemType;
        }

        public ushort BlockID
        {
            get
            {
                return this.blockID;
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
        }

        public string FriendlyName
        {
            get
            {
                return this.friendlyName;
            }

            set
            {
                this.friendlyName = value;
            }
        }

        public bool Coloured
        {
            get
            {
                // True when a colour other than transparent black was set, either by the
                // constructor or the Colour setter.
                return this.colour != EmptyColour;
            }
        }

        public string Description
        {
            get
            {
                return this.description;
            }

            set
            {
                this.description = value;
            }
        }

        public Color Colour
        {
            get
            {
                return this.colour;
            }

            set
            {
                this.colour = value;
            }
        }

        public Material Material
        {
            get
            {
                return this.customMaterial;
            }
            set
            {
                this.customMaterial = value;
            }
        }

        public string Category
        {
            get
            {
                return this.category;
            }

            set
            {
                this.category = value;
            }
        }

        public ItemType ItemType
        {
            get
            {
                return this.itemType;
            }

            set
            {
                this.itemType = value;
            }
        }

        public bool Transparent
        {
            get
            {
                return this.transparent;
            }

            set
            {
                this.transparent = value;
            }
        }

        public void ReassignID(ushort newid)
        {
            this.blockID = newid;
        }

        /// <summary>
        /// Reports name, category and the transparency flag only; ID and colour are left out.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Name: {0} Category: {1} Tranparent: {2}", this.Name, this.category, this.Transparent);
        }
    }
}
