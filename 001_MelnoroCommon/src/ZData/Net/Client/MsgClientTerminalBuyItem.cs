/*
 * Payload with a terminal's user id and the item id to buy.
 */
namespace ZData
{
    public class MsgClientTerminalBuyItem
    {
        public uint userTerminalId;
        public int itemId;
    }
}
