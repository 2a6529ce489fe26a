/*
 * Payload carrying only the list of item indexes to unite.
 */
using System.Collections.Generic;

namespace ZData
{
    public class MsgClientUnionItems
    {
        public List<int> items;
    }
}
