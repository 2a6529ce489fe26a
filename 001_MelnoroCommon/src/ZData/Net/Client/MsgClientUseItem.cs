/*
 * Payload carrying only the index of the item to use.
 */
namespace ZData
{
    public class MsgClientUseItem
    {
        public int itemIndex;
    }
}
