using System.Collections.Generic;

namespace ZData
{
    // The friends of a user (kept by FriendBase in data/game/friends.json).
    public class FriendList
    {
        public uint userId;
        public List<Friend> friends = new List<Friend>();
    }
}
