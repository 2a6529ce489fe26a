using System;
using System.Collections.Generic;

namespace ZData
{
    // A place (0..3) in a mixture recipe: for each buff type, how the ingredient put there acts on it.
    public class BuffSlot
    {
        public Dictionary<BuffType, BuffStateOperation> items = new Dictionary<BuffType, BuffStateOperation>();

        public BuffStateOperation GetSlotItem(BuffType type, Random rnd)
        {
            if (!items.ContainsKey(type))
                items[type] = (BuffStateOperation)rnd.Next(4);
            return items[type];
        }
    }
}
