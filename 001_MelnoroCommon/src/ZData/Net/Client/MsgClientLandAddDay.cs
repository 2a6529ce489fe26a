/*
 * Payload naming a land square by map and position, plus days to add.
 */
namespace ZData
{
    public class MsgClientLandAddDay
    {
        public uint mapId;
        public Vector2w pos;
        public int days;
    }
}
