/*
 * Payload carrying only the new station name string to set.
 */
namespace ZData
{
    public class MsgClientStationRename
    {
        public string name;
    }
}
