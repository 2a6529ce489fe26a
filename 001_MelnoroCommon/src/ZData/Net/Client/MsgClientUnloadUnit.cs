/*
 * Payload listing the indexes of carried units to unload.
 */
using System.Collections.Generic;

namespace ZData
{
    public class MsgClientUnloadUnit
    {
        public List<int> indexes;
    }
}
