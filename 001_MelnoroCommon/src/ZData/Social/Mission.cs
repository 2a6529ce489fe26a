namespace ZData
{
    // A mission: do type (with itemType) count times for reward tech boosters.
    public class Mission
    {
        public MissionType type;
        public int itemType;
        public int count;
        public int countDone;
        public int reward;
    }
}
