/*
 * Payload of item indexes with a ShopCost list giving their prices.
 */
using System.Collections.Generic;

namespace ZData
{
    public class MsgClientTerminalSetItem
    {
        public List<int> itemIndex;
        public List<ShopCost> costs;
    }
}
