/*
 * Payload carrying only the map position used to load a unit.
 */
namespace ZData
{
    public class MsgClientLoadUnit
    {
        public Vector2w pos;
    }
}
