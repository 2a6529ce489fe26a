/*
 * Payload with an item index and the count to split off.
 */
namespace ZData
{
    public class MsgClientSplitItem
    {
        public int indexItem;
        public int count;
    }
}
