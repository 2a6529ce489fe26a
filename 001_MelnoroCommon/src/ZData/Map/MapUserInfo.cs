namespace ZData
{
    // The owner of a land square (pos in 8x8 squares).
    public class MapUserInfo
    {
        public Vector2w pos;
        public uint user;
    }
}
