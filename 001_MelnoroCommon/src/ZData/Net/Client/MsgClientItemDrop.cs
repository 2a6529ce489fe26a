/*
 * Payload carrying only the list of item indexes to drop.
 */
using System.Collections.Generic;

namespace ZData
{
    public class MsgClientItemDrop
    {
        public List<int> itemIndex;
    }
}
