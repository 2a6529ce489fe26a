/*
 * Payload assigning a RobotProgram to the robot with the given id.
 */
namespace ZData
{
    public class MsgClientRobotProgram
    {
        public ulong robotId;
        public RobotProgram program;
    }
}
