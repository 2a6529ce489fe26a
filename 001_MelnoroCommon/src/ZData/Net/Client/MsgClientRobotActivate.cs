/*
 * Payload switching a robot, by id, on or off through isActivate.
 */
namespace ZData
{
    public class MsgClientRobotActivate
    {
        public ulong robotId;
        public bool isActivate;
    }
}
