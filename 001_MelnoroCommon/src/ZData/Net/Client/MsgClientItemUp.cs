/*
 * Payload picking up one item, by index, from an inventory at a position.
 */
namespace ZData
{
    public class MsgClientItemUp
    {
        public Vector2w pos;
        public InventoryType inventoryType;
        public int itemIndex;
    }
}
