/*
 * Payload naming a shop by position and the item index to buy.
 */
namespace ZData
{
    public class MsgClientShopBuyItem
    {
        public Vector2w pos;
        public int itemIndex;
    }
}
