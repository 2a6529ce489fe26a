/*
 * Payload carrying only the map position of the machine being requested.
 */
namespace ZData
{
    public class MsgClientRequestMachine
    {
        public Vector2w pos;
    }
}
