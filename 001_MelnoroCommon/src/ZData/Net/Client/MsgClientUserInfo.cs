/*
 * Payload with the client's screen size plus country and video card strings.
 */
namespace ZData
{
    public class MsgClientUserInfo
    {
        public Vector2w screenSize;
        public string country;
        public string videoCard;
    }
}
