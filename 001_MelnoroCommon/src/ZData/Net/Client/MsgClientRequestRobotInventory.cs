/*
 * Payload carrying only the map position whose robot inventory is requested.
 */
namespace ZData
{
    public class MsgClientRequestRobotInventory
    {
        public Vector2w pos;
    }
}
