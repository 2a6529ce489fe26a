/*
 * Payload carrying only the uint id of the user whose name is requested.
 */
namespace ZData
{
    public class MsgClientRequestUserName
    {
        public uint user;
    }
}
