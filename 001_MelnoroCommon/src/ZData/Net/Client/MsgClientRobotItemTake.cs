/*
 * Payload with a robot id and the equipment slot index to take.
 */
namespace ZData
{
    public class MsgClientRobotItemTake
    {
        public ulong robotId;
        public int equipIndex;
    }
}
