using System;
using System.Collections.Generic;

namespace ZData
{
    // A mixture ingredient (an item with isBuff): for each buff type it raises, lowers or leaves it, with its power.
    public class BuffMaterial
    {
        public string id;
        public int uid;
        public float power;
        public Dictionary<BuffType, BuffSlotState> states = new Dictionary<BuffType, BuffSlotState>();

        public void CreateAllState(Random rnd)
        {
            power = 0.5f + (float)rnd.NextDouble();
            states.Clear();
            foreach (BuffType type in Enum.GetValues(typeof(BuffType)))
                states[type] = (BuffSlotState)rnd.Next(3);
        }
    }
}
