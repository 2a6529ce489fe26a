namespace ZData
{
    // The state of a planet as the planetary scanner shows it.
    public class MapInfoMessage
    {
        public int unitCount;
        public float landscaping;
        public float pollution;
        public int infection;
        public int plant;
        public int gas;
        public int gasSpawn;
        public double blockTime;
    }
}
