/*
 * Payload carrying only the index of the equipment slot to take from.
 */
namespace ZData
{
    public class MsgClientEquipmentItemTake
    {
        public int equipIndex;
    }
}
