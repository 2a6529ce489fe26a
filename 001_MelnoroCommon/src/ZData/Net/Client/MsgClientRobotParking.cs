/*
 * Payload pairing a robot id with its new parking position.
 */
namespace ZData
{
    public class MsgClientRobotParking
    {
        public ulong robotId;
        public Vector2w pos;
    }
}
