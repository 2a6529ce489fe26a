/*
 * Carries a terminal's lots to one user. The constructor serializes the message into json once its
 * fields are set, so later changes to items are not sent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZData
{
    // EMsgNetServer.terminal: the lots of the terminal of user userTerminalId.
    public class MsgServerTerminal : MsgNetServer
    {
        public uint userTerminalId;
        public List<TradingTerminalItem> items;

        public MsgServerTerminal()
        {
        }

        /// <summary>
        /// userId is the receiver, kept in id; userTerminalId is the terminal's owner.
        /// </summary>
        public MsgServerTerminal(uint userId, uint userTerminalId, List<TradingTerminalItem> items) : base(EMsgNetServer.terminal)
        {
            id = userId;
            this.userTerminalId = userTerminalId;
            this.items = items;
            this.json = JsonConvert.SerializeObject(this);
        }
    }
}
