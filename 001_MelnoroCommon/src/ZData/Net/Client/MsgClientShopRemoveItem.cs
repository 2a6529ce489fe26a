/*
 * Payload naming a shop by position and the item index to remove.
 */
namespace ZData
{
    public class MsgClientShopRemoveItem
    {
        public Vector2w pos;
        public int itemIndex;
    }
}
