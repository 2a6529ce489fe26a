using System;
using System.Collections.Generic;

namespace ZData
{
    // A planet, asteroid or station in a star system; size: its map in cells.
    public class SpaceObject
    {
        public uint id;
        public string name;
        public SpaceObjectType type;
        public LandType landType;
        public int typeView;
        public int color;
        public uint starId;
        public uint userId;
        public uint clanId;
        public Vector2d position = new Vector2d();
        public Vector2d velocity = new Vector2d();
        public double timeStopMove;
        public Vector2w size;
        public float waterPercent;
        public List<SpaceObjectResource> resources = new List<SpaceObjectResource>();
        public bool constantlyActive;
        public bool isBlockLanding;
        public double blockTime; // landing blocked for others until then

        public int GetSize()
        {
            return Math.Max(size.x, size.y);
        }
    }
}
