/*
 * Payload with a friend's user id and whether to add or remove.
 */
namespace ZData
{
    public class MsgClientFriend
    {
        public uint friendId;
        public bool isAdd;
    }
}
