using Lidgren.Network;

namespace ZData
{
    // Binds the user to its connection in the network thread.
    public class MsgGameUserData : MsgGame
    {
        public User user;
        public NetConnection address;

        public MsgGameUserData(uint id, uint mapId, User user, NetConnection address)
            : base(EMsgGame.userData, id, mapId)
        {
            this.user = user;
            this.address = address;
        }
    }
}
