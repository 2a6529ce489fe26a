/*
 * Holds a float time and an activation flag that starts false.
 */
namespace ZData
{
    public class RobotTimer
    {
        public float time;
        public bool isActivate = false;
        public RobotTimer()
        {

        }
    }
}
