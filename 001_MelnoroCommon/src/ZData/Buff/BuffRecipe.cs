using System;
using System.Collections.Generic;

namespace ZData
{
    // A mixture: its ingredients (item ids, in order), the buffs it gives and their time (units of 30 s).
    public class BuffRecipe
    {
        public ulong id;
        public List<int> Materials = new List<int>();
        public List<BuffInfo> Buffs = new List<BuffInfo>();
        public float time;

        public BuffRecipe()
        {
        }

        public BuffRecipe(List<BuffMaterial> items)
        {
            Materials = items.ConvertAll(m => m.uid);
        }

        // Per buff type: each ingredient gives +power (raises) or -power (lowers); its slot adds it,
        // subtracts it, or multiplies/divides the sum so far by 1 + power. A sum under 0.5 gives no buff.
        public void Calc(Random rnd, List<BuffSlot> slots, List<BuffMaterial> items)
        {
            Buffs = new List<BuffInfo>();
            time = 0;
            int count = Math.Min(slots.Count, items.Count);
            for (int i = 0; i < count; i++) time += 2 * items[i].power;
            foreach (BuffType type in Enum.GetValues(typeof(BuffType)))
            {
                if (type > BuffType.speedRangeAttack) continue; // frostBite, poison, snotty come from the world only
                float sum = 0;
                for (int i = 0; i < count; i++)
                {
                    if (!items[i].states.TryGetValue(type, out BuffSlotState state) || state == BuffSlotState.neutral) continue;
                    float x = state == BuffSlotState.positive ? items[i].power : -items[i].power;
                    switch (slots[i].GetSlotItem(type, rnd))
                    {
                        case BuffStateOperation.plus: sum += x; break;
                        case BuffStateOperation.minus: sum -= x; break;
                        case BuffStateOperation.multiply: sum *= 1 + items[i].power; break;
                        case BuffStateOperation.division: sum /= 1 + items[i].power; break;
                    }
                }
                if (Math.Abs(sum) < 0.5f) continue;
                float val;
                if (type == BuffType.health || type == BuffType.energy) val = sum * 10;
                else if (type == BuffType.accuracy) val = sum * 5;
                else val = Math.Clamp(1 + sum / 4, 0.5f, 2f);
                Buffs.Add(new BuffInfo { state = type, val = val });
            }
        }
    }
}
