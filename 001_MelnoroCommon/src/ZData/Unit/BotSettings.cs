/*
 * Runtime state of one bot: its current target and position, timers for its next actions, and the
 * ids of nearby units.
 */
using System.Collections.Generic;

namespace ZData
{
    // A bot's state of mind (runtime only).
    public class BotSettings
    {
        public BotTarget botTarget;
        public Vector2w actionPos;
        public double timeAction;
        public double timeSpecialDrop;
        public double timeUpdateAroundUnits;
        public List<ulong> aroundUnits = new List<ulong>();
    }
}
