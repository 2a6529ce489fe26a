/*
 * Sets a shop item's price item type and count, by index, at a position.
 */
namespace ZData
{
    public class MsgClientShopSetItem
    {
        public Vector2w pos;
        public int itemIndex;
        public int priceType;
        public int priceCount;
    }
}
