/*
 * Payload naming a land square by map id and position for deletion.
 */
namespace ZData
{
    public class MsgClientDelLand
    {
        public uint mapId;
        public Vector2w pos;
    }
}
