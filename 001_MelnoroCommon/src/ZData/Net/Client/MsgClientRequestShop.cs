/*
 * Payload carrying only the map position of the shop being requested.
 */
namespace ZData
{
    public class MsgClientRequestShop
    {
        public Vector2w pos;
    }
}
