using System.Collections.Generic;

namespace ZData
{
    // A friend and what he may do on the user's land.
    public class Friend
    {
        public uint userId;
        public List<FriendAccess> accesses = new List<FriendAccess>();
    }
}
