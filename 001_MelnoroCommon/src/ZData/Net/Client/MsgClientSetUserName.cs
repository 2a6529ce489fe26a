/*
 * Payload carrying only the new user name string to set.
 */
namespace ZData
{
    public class MsgClientSetUserName
    {
        public string name;
    }
}
