/*
 * Payload listing the indexes of carried transports to unload.
 */
using System.Collections.Generic;

namespace ZData
{
    public class MsgClientUnloadTransport
    {
        public List<int> indexes;
    }
}
