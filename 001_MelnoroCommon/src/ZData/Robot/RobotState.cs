namespace ZData
{
    // What a robot is doing now; processorTime is when its processor next thinks.
    public class RobotState
    {
        public RobotTarget target;
        public Vector2w targetPos;
        public double processorTime;
    }
}
