/*
 * Payload with the clicked map position and whether Shift was held.
 */
namespace ZData
{
    public class MsgClientRButtonClick
    {
        public Vector2w pos;
        public bool isShift;
    }
}
