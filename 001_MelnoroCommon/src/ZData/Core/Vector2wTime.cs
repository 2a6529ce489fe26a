namespace ZData
{
    // A point of a unit's road with the time the unit gets there.
    public class Vector2wTime : Vector2w
    {
        public double time;

        public Vector2wTime() { }

        public Vector2wTime(Vector2w pos, double time) : base(pos)
        {
            this.time = time;
        }

        public Vector2w ToVector2w()
        {
            return new Vector2w(x, y);
        }
    }
}
