/*
 * Payload carrying only the index of the item to convert to coins.
 */
namespace ZData
{
    public class MsgClientCoinConvert
    {
        public int itemIndex;
    }
}
