/*
 * Payload pairing a unit's ulong id with a target map position.
 */
namespace ZData
{
    public class MsgClientBotMoveTarget
    {
        public ulong unitId;
        public Vector2w pos;
    }
}
