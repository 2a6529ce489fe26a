using Lidgren.Network;
using Newtonsoft.Json;

namespace ZData
{
    // Server -> client message: on the wire (int)type + json; binary messages leave json null and append their fields.
    public class MsgNetServer
    {
        [JsonIgnore] public uint id;
        public EMsgNetServer type;
        [JsonIgnore] public string json;

        public MsgNetServer() { }

        public MsgNetServer(EMsgNetServer type)
        {
            this.type = type;
        }

        public virtual void Write(NetOutgoingMessage outMsg)
        {
            outMsg.Write((int)type);
            outMsg.Write(json ?? "");
        }

        public virtual void Read(NetIncomingMessage inMsg) { }
    }
}
