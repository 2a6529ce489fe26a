/*
 * Payload placing an item, by index, into a machine slot at a position.
 */
namespace ZData
{
    public class MsgClientMachineItemDrop
    {
        public int itemIndex;
        public Vector2w pos;
        public MachineItemType machineItemType;
    }
}
