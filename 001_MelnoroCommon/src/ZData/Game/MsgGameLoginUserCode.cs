/*
 * Carries the name and code a client sent to log in, together with its Lidgren connection and
 * net-user object, under kind loginUserCode, so whoever handles it can reach that client.
 */
using Lidgren.Network;

namespace ZData
{
    // Empty name and code: a new user.
    public class MsgGameLoginUserCode : MsgGame
    {
        public string name;
        public string code;
        public NetConnection address;
        public INetUser netUser;

        public MsgGameLoginUserCode(uint id, uint mapId, string name, string code, NetConnection address, INetUser netUser)
            : base(EMsgGame.loginUserCode, id, mapId)
        {
            this.name = name;
            this.code = code;
            this.address = address;
            this.netUser = netUser;
        }
    }
}
