using System.Collections.Generic;
using ZData;

namespace ZServer.Game.Global
{
    // A star: its position in the star map (Util.StarPosToSpace turns it into space coordinates) and its planets.
    public class StarSystemData
    {
        public uint id;
        public string name;
        public Vector2d pos;
        public List<SpaceObject> spaceObjects = new List<SpaceObject>();
    }
}
