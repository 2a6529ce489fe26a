namespace ZData
{
    // A land cell (8x8 block, pos in cells / 8) held by a user until time.
    public class UserTerritory
    {
        public uint mapId;
        public Vector2w pos;
        public double time;
    }
}
