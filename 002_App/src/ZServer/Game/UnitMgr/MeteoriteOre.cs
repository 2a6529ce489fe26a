/*
 * Mutable data holder with no behavior; its three public fields default to zero.
 */
namespace ZServer.Game.UnitMgr
{
    public class MeteoriteOre
    {
        public int itemId;
        public float rnd;
        public double rndPos;
    }
}
