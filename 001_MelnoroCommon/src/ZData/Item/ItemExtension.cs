using System.Collections.Generic;

namespace ZData
{
    // What a cooked dish or a mixed potion carries beyond its item type; id: its recipe in the product library.
    public class ItemExtension
    {
        public ulong id;
        public ItemExtensionDish dish;
        public ItemExtensionMixture mixture;
    }

    public class ItemExtensionDish
    {
        public float eat;
        public GroupGenes genes;
    }

    public class ItemExtensionMixture
    {
        public float time;
        public List<BuffInfo> Buffs = new List<BuffInfo>();
    }
}
