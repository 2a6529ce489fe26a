/*
 * Payload carrying only the position of the container whose inventory is wanted.
 */
namespace ZData
{
    public class MsgClientRequestContainerInventory
    {
        public Vector2w pos;
    }
}
