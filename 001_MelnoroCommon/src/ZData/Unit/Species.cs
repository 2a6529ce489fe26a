/*
 * Species data loaded from content: base combat and movement stats, behaviour rates, breeding and
 * lifespan pairs, items dropped, and appearance. SpeciesDrop pairs an item id with a count.
 */
using System.Collections.Generic;

namespace ZData
{
    // A kind of bot or robot (content: data/game/species.json). Rates (aggression, habitat, nutrition,
    // flock, domestication) are 0..1; times are seconds.
    public class Species
    {
        public uint id;
        public uint parent;
        public int generation;
        public int type;
        public bool isFly;
        public bool isSilicon;
        public float health;
        public float energy;
        public float satiety;
        public float satietySpeed;
        public float accuracy;
        public float damage;
        public int rangeAttack;
        public float speedAttack;
        public float speedMove;
        public float aggression;
        public float habitat; // 0 land .. 1 water
        public float nutrition; // 0 herbivore .. 1 carnivore
        public float flock;
        public float domestication;
        public int domesticationItem;
        public int countGender;
        /// <summary>
        /// Pair values, like timeLife below, are given as they stand in the content file.
        /// </summary>
        public Pair countChilds = new Pair();
        public Pair timeLife = new Pair();
        public double timeGrowing;
        public double timeGestation;
        public double timePostpartumRecovery;
        public List<SpeciesDrop> drops = new List<SpeciesDrop>();
        public UnitViewInfo viewInfo = new UnitViewInfo();
    }

    /// <summary>
    /// One drop entry of a species: the item id and how many of it.
    /// </summary>
    public class SpeciesDrop
    {
        public int itemId;
        public int count;
    }
}
