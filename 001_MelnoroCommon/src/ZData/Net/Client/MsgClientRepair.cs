/*
 * Payload carrying only the map position of what to repair.
 */
namespace ZData
{
    public class MsgClientRepair
    {
        public Vector2w pos;
    }
}
