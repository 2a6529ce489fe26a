/*
 * Payload naming one item, by index, for recycling at a position.
 */
namespace ZData
{
    public class MsgClientRecyclingItem
    {
        public Vector2w pos;
        public int itemIndex;
    }
}
