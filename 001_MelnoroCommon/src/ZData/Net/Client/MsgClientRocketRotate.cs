/*
 * Payload with a unit id and an integer rotate value.
 */
namespace ZData
{
    public class MsgClientRocketRotate
    {
        public ulong unitId;
        public int rotate;
    }
}
