/*
 * Payload carrying only the ulong id of the robot being requested.
 */
namespace ZData
{
    public class MsgClientRequestRobot
    {
        public ulong robotId;
    }
}
