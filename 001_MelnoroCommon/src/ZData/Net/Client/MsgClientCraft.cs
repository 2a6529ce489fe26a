/*
 * Craft request: the item id, how many, and a map position.
 */
namespace ZData
{
    public class MsgClientCraft
    {
        public int itemId;
        public int count;
        public Vector2w pos;
    }
}
