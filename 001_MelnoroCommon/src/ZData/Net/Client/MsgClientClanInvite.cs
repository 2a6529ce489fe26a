/*
 * Payload carrying only the uint id of the user to invite.
 */
namespace ZData
{
    public class MsgClientClanInvite
    {
        public uint inviteId;
    }
}
