using System;

namespace ZData
{
    // A rectangle of map cells: x, y the corner, w, h the size.
    public class WRect
    {
        public int x;
        public int y;
        public int w;
        public int h;

        public WRect() { }

        public WRect(int x, int y, int w, int h)
        {
            this.x = x;
            this.y = y;
            this.w = w;
            this.h = h;
        }

        public WRect(WRect r) : this(r.x, r.y, r.w, r.h) { }

        public bool Contains(Vector2w p)
        {
            return p.x >= x && p.y >= y && p.x < x + w && p.y < y + h;
        }

        // true when r meets this rectangle
        public bool Contains(WRect r)
        {
            return r.x < x + w && r.y < y + h && r.x + r.w > x && r.y + r.h > y;
        }

        // cuts this rectangle down to its overlap with r
        public void Clip(WRect r)
        {
            int x2 = Math.Min(x + w, r.x + r.w);
            int y2 = Math.Min(y + h, r.y + r.h);
            x = Math.Max(x, r.x);
            y = Math.Max(y, r.y);
            w = Math.Max(0, x2 - x);
            h = Math.Max(0, y2 - y);
        }

        // cells from px to the nearer of the left and right edges
        public int GetDistanceToEdgeX(int px)
        {
            return Math.Min(px - x, x + w - 1 - px);
        }

        public int GetDistanceToEdgeY(int py)
        {
            return Math.Min(py - y, y + h - 1 - py);
        }

        public static bool operator ==(WRect a, WRect b) => ReferenceEquals(a, b) || (a is object && b is object && a.x == b.x && a.y == b.y && a.w == b.w && a.h == b.h);
        public static bool operator !=(WRect a, WRect b) => !(a == b);
        public override bool Equals(object obj) => obj is WRect r && this == r;
        public override int GetHashCode() => HashCode.Combine(x, y, w, h);
    }
}
