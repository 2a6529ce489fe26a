/*
 * Holds default balance values: energy costs per action, bot eating and breeding intervals in
 * seconds, bot attack range, and paired values for the search timers.
 */
using ZData;

namespace ZServer
{
    // Balance settings read by the managers (Data.config / BaseGameManager.config).
    public class Config
    {
        public float energyCraft = 0.05f;
        public float energyBreak = 0.1f;
        public float energyBuild = 0.1f;
        public float energyPlant = 0.05f;
        public float energyMining = 0.1f;
        public float energyArable = 0.05f;
        public double timeBotEat = 5;
        public double timeBotCreateChilds = 10;
        public float rangeBotAttack = 1.5f;
        public Pair timeFindFemaly = new Pair(30, 120);
        public Pair timeFindEat = new Pair(30, 120);
    }
}
