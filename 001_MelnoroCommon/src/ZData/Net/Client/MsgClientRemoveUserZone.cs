/*
 * Payload carrying only the id of the user zone to remove.
 */
namespace ZData
{
    public class MsgClientRemoveUserZone
    {
        public int zoneId;
    }
}
