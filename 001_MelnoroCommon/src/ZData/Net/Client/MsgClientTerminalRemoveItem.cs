/*
 * Payload carrying only the index of the terminal item to remove.
 */
namespace ZData
{
    public class MsgClientTerminalRemoveItem
    {
        public int itemIndex;
    }
}
