/*
 * Payload carrying only the Vector2d position to move the station to.
 */
namespace ZData
{
    public class MsgClientStationMove
    {
        public Vector2d pos;
    }
}
