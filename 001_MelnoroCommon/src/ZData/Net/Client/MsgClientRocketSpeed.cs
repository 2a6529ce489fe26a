/*
 * Payload with a unit id and a float speed value.
 */
namespace ZData
{
    public class MsgClientRocketSpeed
    {
        public ulong unitId;
        public float speed;
    }
}
