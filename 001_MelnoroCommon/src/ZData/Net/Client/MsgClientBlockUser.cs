/*
 * Payload carrying only the uint id of the user to block.
 */
namespace ZData
{
    public class MsgClientBlockUser
    {
        public uint userId;
    }
}
