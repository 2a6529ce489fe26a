using System;

namespace ZData
{
    // A delayed call: action(userId) runs when time (seconds) runs out.
    public class UnitAction
    {
        public float time;
        public Action<uint> action;
    }
}
