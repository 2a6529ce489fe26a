/*
 * Payload pairing a robot id with a target map position.
 */
namespace ZData
{
    public class MsgClientRobotMoveTarget
    {
        public ulong robotId;
        public Vector2w pos;
    }
}
