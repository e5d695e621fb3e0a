namespace Assets.Code.Utility
{
    /// <summary>
    /// A quantity of one kind of block, taken from or given to an inventory.
    /// </summary>
    public class Item
    {
        public static readonly Item Empty = new Item(new Block(), 0);

        public readonly Block Block;
        public readonly int Quantity;

        public Item (Block block, int quantity)
        {
            Block = block;
            Quantity = quantity;
        }

        public Item (ushort blockID, int quantity) : this(new Block(blockID), quantity) { }
    }
}
