/*
 * Payload carrying only the map position used to load a transport.
 */
namespace ZData
{
    public class MsgClientLoadTransport
    {
        public Vector2w pos;
    }
}
