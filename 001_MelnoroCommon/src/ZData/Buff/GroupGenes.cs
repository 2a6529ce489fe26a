using System;

namespace ZData
{
    // The genes A..D a product carries; a dish carries those of all its products.
    public class GroupGenes
    {
        public bool[] genes = new bool[4];

        public static GroupGenes operator +(GroupGenes a, GroupGenes b)
        {
            GroupGenes g = new GroupGenes();
            for (int i = 0; i < g.genes.Length; i++) g.genes[i] = a.genes[i] || b.genes[i];
            return g;
        }

        // A product gets one gene.
        public void Generate(Random rnd)
        {
            genes = new bool[4];
            genes[rnd.Next(genes.Length)] = true;
        }
    }
}
