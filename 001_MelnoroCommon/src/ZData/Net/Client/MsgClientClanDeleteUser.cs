/*
 * Payload carrying only the uint id of the clan member to remove.
 */
namespace ZData
{
    public class MsgClientClanDeleteUser
    {
        public uint deleteUserId;
    }
}
