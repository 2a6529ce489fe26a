/*
 * Reports under kind userStatusConnect whether a net user is now connected (statusConnect true) or
 * not, with its net-user object.
 */
namespace ZData
{
    public class MsgGameUserStatusConnect : MsgGame
    {
        public bool statusConnect;
        public INetUser netUser;

        public MsgGameUserStatusConnect(uint id, uint mapId, bool statusConnect, INetUser netUser)
            : base(EMsgGame.userStatusConnect, id, mapId)
        {
            this.statusConnect = statusConnect;
            this.netUser = netUser;
        }
    }
}
