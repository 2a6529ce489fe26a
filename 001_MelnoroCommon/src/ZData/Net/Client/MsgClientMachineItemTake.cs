/*
 * Payload taking from a machine slot, chosen by MachineItemType, at a position.
 */
namespace ZData
{
    public class MsgClientMachineItemTake
    {
        public Vector2w pos;
        public MachineItemType machineItemType;
    }
}
