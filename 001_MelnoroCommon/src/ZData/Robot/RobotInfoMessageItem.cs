namespace ZData
{
    public class RobotInfoMessageItem
    {
        public int speciesId; // the robot's item type
        public Vector2w pos;
    }
}
