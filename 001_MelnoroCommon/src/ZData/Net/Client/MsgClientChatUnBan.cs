/*
 * Payload carrying only the uint id of the user to unban.
 */
namespace ZData
{
    public class MsgClientChatUnBan
    {
        public uint userId;
    }
}
