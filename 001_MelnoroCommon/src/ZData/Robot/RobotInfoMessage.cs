using System.Collections.Generic;

namespace ZData
{
    // The robots of a user, for the robot control panel.
    public class RobotInfoMessage
    {
        public List<RobotInfoMessageItem> robots = new List<RobotInfoMessageItem>();
    }
}
