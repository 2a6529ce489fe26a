/*
 * Payload with an item index and whether to equip or unequip it.
 */
namespace ZData
{
    public class MsgClientEquipItem
    {
        public int itemIndex;
        public bool isEquip;
    }
}
