/*
 * Payload carrying only the ulong id of the unit asked about.
 */
namespace ZData
{
    public class MsgClientGetUnitInfo
    {
        public ulong targetUnitId;
    }
}
