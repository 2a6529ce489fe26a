/*
 * Marks a resource point on the map by its position and numeric type.
 */
namespace ZData
{
    public class MapResPoint
    {
        public Vector2w pos;
        public int type;
    }
}
