using Lidgren.Network;

namespace ZData
{
    // Client message as received by the server: sender's user id (0 before login), JSON body, connection.
    public class MsgNet
    {
        public uint id;
        public string json;
        /// <summary>
        /// The Lidgren connection the message arrived on.
        /// </summary>
        public NetConnection address;
    }
}
