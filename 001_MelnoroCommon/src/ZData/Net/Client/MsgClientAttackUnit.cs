/*
 * Payload naming one unit, by ulong id, as attack target.
 */
namespace ZData
{
    public class MsgClientAttackUnit
    {
        public ulong targetUnitId;
    }
}
