/*
 * Payload carrying only the ulong id of the unit whose box is requested.
 */
namespace ZData
{
    public class MsgClientRequestUnitBox
    {
        public ulong unitId;
    }
}
