/*
 * Payload carrying only the id of the clan whose invite is confirmed.
 */
namespace ZData
{
    public class MsgClientClanInviteConfirm
    {
        public uint clanId;
    }
}
