/*
 * Payload carrying only the ulong id of the unit to launch.
 */
namespace ZData
{
    public class MsgClientLaunch
    {
        public ulong unitId;
    }
}
