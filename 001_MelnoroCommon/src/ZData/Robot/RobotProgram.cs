namespace ZData
{
    // What a robot works on: the item type and the user zones (ids) to take from and to unload into.
    public class RobotProgram
    {
        public int itemType;
        public int zoneSource;
        public int zoneTarget;
    }
}
