/*
 * Payload with a robot id and the index of the item to drop.
 */
namespace ZData
{
    public class MsgClientRobotItemDrop
    {
        public ulong robotId;
        public int itemIndex;
    }
}
