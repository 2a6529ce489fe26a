/*
 * Payload carrying only the Vector2d position to warp the station to.
 */
namespace ZData
{
    public class MsgClientStationWarp
    {
        public Vector2d pos;
    }
}
