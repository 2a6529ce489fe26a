/*
 * Payload carrying only the map position of the block to switch.
 */
namespace ZData
{
    public class MsgClientSwitchBlock
    {
        public Vector2w pos;
    }
}
