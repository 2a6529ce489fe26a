/*
 * Payload with a map position plus the item type and count.
 */
namespace ZData
{
    public class MsgClientCraftQuantum
    {
        public Vector2w pos;
        public int itemType;
        public int itemCount;
    }
}
