// Stand-in for Lidgren.Network: one TCP connection; frames are an int32 length + the message bytes.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Lidgren.Network
{
    public class NetConnection
    {
        internal readonly TcpClient socket;
        internal readonly NetworkStream stream;
        private readonly object sendLock = new object();

        public IPEndPoint RemoteEndPoint { get; }

        internal NetConnection(TcpClient socket)
        {
            this.socket = socket;
            socket.NoDelay = true;
            socket.SendTimeout = 10000; // a client that stops reading is dropped instead of blocking the sender
            stream = socket.GetStream();
            RemoteEndPoint = (IPEndPoint)socket.Client.RemoteEndPoint;
        }

        // A failed send closes the connection; its reader then reports the disconnect.
        internal void Send(NetOutgoingMessage msg)
        {
            byte[] data = msg.ToArray();
            byte[] frame = new byte[4 + data.Length];
            BitConverter.TryWriteBytes(frame, data.Length);
            Buffer.BlockCopy(data, 0, frame, 4, data.Length);
            try
            {
                lock (sendLock) { stream.Write(frame, 0, frame.Length); }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
                socket.Close();
            }
        }

        // Blocks until a whole frame arrives; null when the connection is closed.
        internal byte[] Receive()
        {
            byte[] len = ReadExact(4);
            return len == null ? null : ReadExact(BitConverter.ToInt32(len, 0));
        }

        private byte[] ReadExact(int count)
        {
            byte[] b = new byte[count];
            int done = 0;
            try
            {
                while (done < count)
                {
                    int n = stream.Read(b, done, count - done);
                    if (n <= 0) return null;
                    done += n;
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
                return null;
            }
            return b;
        }

        public void Disconnect(string reason)
        {
            socket.Close();
        }
    }
}
