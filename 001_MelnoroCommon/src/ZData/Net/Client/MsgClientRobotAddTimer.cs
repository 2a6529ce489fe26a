/*
 * Payload adding one RobotTimer to the robot with the given id.
 */
namespace ZData
{
    public class MsgClientRobotAddTimer
    {
        public ulong robotId;
        public RobotTimer timer;
    }
}
