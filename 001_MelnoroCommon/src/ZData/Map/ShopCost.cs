namespace ZData
{
    // count items of type itemId
    public class ShopCost
    {
        public int itemId;
        public int count;
    }
}
