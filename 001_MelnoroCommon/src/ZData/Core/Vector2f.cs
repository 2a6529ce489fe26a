/*
 * A plain pair of float coordinates with no operations.
 */
namespace ZData
{
    public class Vector2f
    {
        public float x;
        public float y;

        public Vector2f(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
