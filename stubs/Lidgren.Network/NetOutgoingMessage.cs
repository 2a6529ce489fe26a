// Stand-in for Lidgren.Network: message being written, little-endian primitives appended to a buffer.
using System.IO;
using System.Text;

namespace Lidgren.Network
{
    public class NetOutgoingMessage
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter w;

        public NetOutgoingMessage()
        {
            w = new BinaryWriter(stream);
        }

        internal byte[] ToArray() => stream.ToArray();

        /// <summary>
        /// Writes one byte here; Lidgren writes one bit.
        /// </summary>
        public void Write(bool v) => w.Write(v);
        public void Write(byte v) => w.Write(v);
        public void Write(byte[] v) => w.Write(v);
        public void Write(short v) => w.Write(v);
        public void Write(int v) => w.Write(v);
        public void Write(uint v) => w.Write(v);
        public void Write(long v) => w.Write(v);
        public void Write(ulong v) => w.Write(v);
        public void Write(float v) => w.Write(v);
        public void Write(double v) => w.Write(v);

        // int32 byte count + UTF8 bytes
        public void Write(string v)
        {
            byte[] b = Encoding.UTF8.GetBytes(v ?? "");
            // Lidgren writes this count as a variable-length integer.
            w.Write(b.Length);
            w.Write(b);
        }
    }
}
