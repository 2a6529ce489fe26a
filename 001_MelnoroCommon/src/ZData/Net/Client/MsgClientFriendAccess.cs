/*
 * Payload turning one FriendAccessType on or off for a given friend.
 */
namespace ZData
{
    public class MsgClientFriendAccess
    {
        public uint friendId;
        public FriendAccessType accessType;
        public bool isOn;
    }
}
