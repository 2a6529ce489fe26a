// Stand-in for Lidgren.Network: received message, read back in the order it was written.
using System.IO;
using System.Text;

namespace Lidgren.Network
{
    public class NetIncomingMessage
    {
        private readonly BinaryReader r;

        public NetIncomingMessageType MessageType { get; }
        public NetConnection SenderConnection { get; }

        internal NetIncomingMessage(NetIncomingMessageType type, NetConnection sender, byte[] data)
        {
            MessageType = type;
            SenderConnection = sender;
            r = new BinaryReader(new MemoryStream(data));
        }

        // StatusChanged: status byte, then the reason string (Lidgren layout)
        internal static NetIncomingMessage Status(NetConnection sender, NetConnectionStatus status, string reason)
        {
            NetOutgoingMessage o = new NetOutgoingMessage();
            o.Write((byte)status);
            o.Write(reason);
            return new NetIncomingMessage(NetIncomingMessageType.StatusChanged, sender, o.ToArray());
        }

        /// <summary>
        /// Reads a whole byte here; Lidgren reads a boolean as a single bit.
        /// </summary>
        public bool ReadBoolean() => r.ReadBoolean();
        public byte ReadByte() => r.ReadByte();
        public byte[] ReadBytes(int count) => r.ReadBytes(count);
        public short ReadInt16() => r.ReadInt16();
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public long ReadInt64() => r.ReadInt64();
        public ulong ReadUInt64() => r.ReadUInt64();
        public float ReadFloat() => r.ReadSingle();
        public float ReadSingle() => r.ReadSingle();
        public double ReadDouble() => r.ReadDouble();
        /// <summary>
        /// The length here is a fixed int32; Lidgren reads a variable-length integer before the
        /// UTF8 bytes.
        /// </summary>
        public string ReadString() => Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
    }
}
