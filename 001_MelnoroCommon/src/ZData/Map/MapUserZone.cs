namespace ZData
{
    // A zone a user marks on a map (robots work in zones).
    public class MapUserZone
    {
        public int id;
        public WRect rect;
    }
}
