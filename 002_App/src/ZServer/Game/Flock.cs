using System.Collections.Generic;
using ZData;

namespace ZServer.Game
{
    public class Flock
    {
        public List<ulong> units = new List<ulong>();
    }
}
