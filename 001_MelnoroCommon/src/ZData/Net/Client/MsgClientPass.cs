/*
 * Payload carrying only a password string sent by the client.
 */
namespace ZData
{
    public class MsgClientPass
    {
        public string pass;
    }
}
