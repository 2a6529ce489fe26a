/*
 * Payload with a map position and two flags, isAction and isGet.
 */
namespace ZData
{
    public class MsgClientDrawingTable
    {
        public Vector2w pos;
        public bool isAction;
        public bool isGet;
    }
}
