/*
 * Payload with a user name and a login code string.
 */
namespace ZData
{
    public class MsgClientLoginCode
    {
        public string name;
        public string code;
    }
}
