/*
 * Message of type pass carrying a password with the Lidgren connection and network user it came
 * from; its map id is 0.
 */
using Lidgren.Network;

namespace ZData
{
    public class MsgGamePass : MsgGame
    {
        public string pass;
        public NetConnection address;
        public INetUser netUser;

        public MsgGamePass(uint id, string pass, NetConnection address, INetUser netUser)
            : base(EMsgGame.pass, id, 0)
        {
            this.pass = pass;
            this.address = address;
            this.netUser = netUser;
        }
    }
}
