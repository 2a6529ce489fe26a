/*
 * Payload carrying only the index of the item for an equipment drop.
 */
namespace ZData
{
    public class MsgClientEquipmentItemDrop
    {
        public int itemIndex;
    }
}
