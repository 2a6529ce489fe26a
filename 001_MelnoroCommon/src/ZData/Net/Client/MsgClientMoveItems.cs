/*
 * Moves listed item indexes between two inventory types at a position; isDrop flags dropping.
 */
using System.Collections.Generic;

namespace ZData
{
    public class MsgClientMoveItems
    {
        public List<int> items;
        public InventoryType inventoryTypeSource;
        public InventoryType inventoryTypeTarget;
        public bool isDrop;
        public Vector2w pos;
    }
}
