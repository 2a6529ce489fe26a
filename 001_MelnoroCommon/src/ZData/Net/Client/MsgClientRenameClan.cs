/*
 * Payload carrying only the new clan name string to set.
 */
namespace ZData
{
    public class MsgClientRenameClan
    {
        public string name;
    }
}
