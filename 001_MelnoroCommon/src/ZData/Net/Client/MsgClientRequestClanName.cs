/*
 * Payload carrying only the id of the clan whose name is requested.
 */
namespace ZData
{
    public class MsgClientRequestClanName
    {
        public uint clanId;
    }
}
