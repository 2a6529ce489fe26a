/*
 * Payload carrying only the ulong id of the unit that is landing.
 */
namespace ZData
{
    public class MsgClientLanding
    {
        public ulong unitId;
    }
}
