/*
 * Holds a list of ulong unit ids gathered into one group.
 */
using System.Collections.Generic;

namespace ZServer.Game
{
    public class Flock
    {
        public List<ulong> units = new List<ulong>();
    }
}
