/*
 * Payload carrying only the id of the clan whose flag is requested.
 */
namespace ZData
{
    public class MsgClientRequestClanFlag
    {
        public uint clanId;
    }
}
