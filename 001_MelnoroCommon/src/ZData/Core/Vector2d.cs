/*
 * A two-component double vector for space positions and velocities, with length, in-place
 * normalising, a distance test and arithmetic operators that each return a new instance.
 */
using System;

namespace ZData
{
    // A position or velocity in space.
    public class Vector2d
    {
        public double x;
        public double y;

        public Vector2d() { }

        public Vector2d(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public Vector2d(Vector2d v) : this(v.x, v.y) { }

        public double Lenght()
        {
            return Math.Sqrt(x * x + y * y);
        }

        public void Normalize()
        {
            double l = Lenght();
            // A zero vector is left as it is, so there is no division by zero.
            if (l <= 0) return;
            x /= l;
            y /= l;
        }

        public bool IsDistance(Vector2d v, double distance)
        {
            // Uses the length of the difference and <=, so points exactly distance apart count as
            // within.
            return (this - v).Lenght() <= distance;
        }

        public bool IsRange(Vector2d v, double range)
        {
            return IsDistance(v, range);
        }

        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.x + b.x, a.y + b.y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.x - b.x, a.y - b.y);
        public static Vector2d operator *(Vector2d a, double k) => new Vector2d(a.x * k, a.y * k);
    }
}
