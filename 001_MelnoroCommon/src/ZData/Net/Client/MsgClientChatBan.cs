/*
 * Payload pairing a user id with a ban index for chat bans.
 */
namespace ZData
{
    public class MsgClientChatBan
    {
        public int indexBan;
        public uint userId;
    }
}
