/*
 * Payload carrying only the user id whose terminal is requested.
 */
namespace ZData
{
    public class MsgClientRequestTerminal
    {
        public uint userId;
    }
}
