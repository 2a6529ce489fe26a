/*
 * Payload with a robot id and the index of the timer to remove.
 */
namespace ZData
{
    public class MsgClientRobotRemoveTimer
    {
        public ulong robotId;
        public int index;
    }
}
