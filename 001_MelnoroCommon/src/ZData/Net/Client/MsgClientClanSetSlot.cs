/*
 * Payload pairing a user id with the map position of a slot.
 */
namespace ZData
{
    public class MsgClientClanSetSlot
    {
        public uint userSlotId;
        public Vector2w pos;
    }
}
