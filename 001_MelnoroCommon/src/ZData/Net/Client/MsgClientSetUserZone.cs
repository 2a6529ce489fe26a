/*
 * Payload carrying only the WRect of the user zone to set.
 */
namespace ZData
{
    public class MsgClientSetUserZone
    {
        public WRect rect;
    }
}
