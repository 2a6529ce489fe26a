/*
 * Payload with an array of item ids, a count and a position.
 */
namespace ZData
{
    public class MsgClientMixture
    {
        public int[] itemId;
        public int count;
        public Vector2w pos;
    }
}
