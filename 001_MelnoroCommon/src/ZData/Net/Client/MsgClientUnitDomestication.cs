/*
 * Payload carrying only the ulong id of the unit to domesticate.
 */
namespace ZData
{
    public class MsgClientUnitDomestication
    {
        public ulong targetUnitId;
    }
}
