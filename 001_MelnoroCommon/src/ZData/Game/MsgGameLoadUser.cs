/*
 * Carries a user, its unit, its Lidgren connection and its net-user under kind loadUser, so the
 * receiver has the account together with the connection it belongs to.
 */
using Lidgren.Network;

namespace ZData
{
    public class MsgGameLoadUser : MsgGame
    {
        public User user;
        public Unit unit;
        public NetConnection address;
        public INetUser netUser;

        public MsgGameLoadUser(uint id, uint mapId, User user, Unit unit, NetConnection address, INetUser netUser)
            : base(EMsgGame.loadUser, id, mapId)
        {
            this.user = user;
            this.unit = unit;
            this.address = address;
            this.netUser = netUser;
        }
    }
}
