/*
 * Payload carrying only the map position the unit moves to.
 */
namespace ZData
{
    public class MsgClientUnitMove
    {
        public Vector2w pos;
    }
}
