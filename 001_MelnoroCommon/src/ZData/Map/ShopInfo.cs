namespace ZData
{
    // a shop on the map and its land's owner
    public class ShopInfo
    {
        public Vector2w pos;
        public uint userId;
    }
}
