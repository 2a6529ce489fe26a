/*
 * Payload listing item indexes to delete from one inventory at a position.
 */
using System.Collections.Generic;

namespace ZData
{
    public class MsgClientItemDelete
    {
        public Vector2w pos;
        public InventoryType inventoryType;
        public List<int> itemIndex;
    }
}
