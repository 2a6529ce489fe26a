/*
 * A map cell position with short coordinates and value equality, so two instances with the same x
 * and y compare equal and hash alike in dictionaries and sets.
 */
using System;

namespace ZData
{
    // A map cell position.
    public class Vector2w
    {
        public short x;
        public short y;

        public Vector2w() { }

        public Vector2w(int x, int y)
        {
            Set(x, y);
        }

        public Vector2w(Vector2w v) : this(v.x, v.y) { }

        public void Set(int x, int y)
        {
            // Int inputs are cast to short, so values outside -32768..32767 wrap.
            this.x = (short)x;
            this.y = (short)y;
        }

        // cells apart, a diagonal step counting as one
        public int GetR(Vector2w v)
        {
            return Math.Max(Math.Abs(x - v.x), Math.Abs(y - v.y));
        }

        // each coordinate becomes its sign: one step in the vector's direction
        public void Normalize()
        {
            Set(Math.Sign(x), Math.Sign(y));
        }

        public static Vector2w operator +(Vector2w a, Vector2w b) => new Vector2w(a.x + b.x, a.y + b.y);
        public static Vector2w operator -(Vector2w a, Vector2w b) => new Vector2w(a.x - b.x, a.y - b.y);
        /// <summary>
        /// Two nulls are equal through ReferenceEquals; a null against a non-null is unequal.
        /// </summary>
        public static bool operator ==(Vector2w a, Vector2w b) => ReferenceEquals(a, b) || (a is object && b is object && a.x == b.x && a.y == b.y);
        public static bool operator !=(Vector2w a, Vector2w b) => !(a == b);
        public override bool Equals(object obj) => obj is Vector2w v && this == v;
        /// <summary>
        /// x goes into the high 16 bits and y fills the low half, e.g. (1, 2) hashes to 65538.
        /// </summary>
        public override int GetHashCode() => (x << 16) ^ (ushort)y;
    }
}
