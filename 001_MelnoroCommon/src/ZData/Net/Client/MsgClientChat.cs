/*
 * Chat text plus a target chatId, with isChannel marking channel chats.
 */
namespace ZData
{
    public class MsgClientChat
    {
        public bool isChannel;
        public uint chatId;
        public string text;
    }
}
