// Stand-in for Lidgren.Network: common part of server and client: reader threads feeding one incoming queue.
using System.Collections.Concurrent;
using System.Threading;

namespace Lidgren.Network
{
    public abstract class NetPeer
    {
        private readonly BlockingCollection<NetIncomingMessage> incoming = new BlockingCollection<NetIncomingMessage>();

        public NetOutgoingMessage CreateMessage() => new NetOutgoingMessage();

        // Non-blocking: null when nothing waits.
        public NetIncomingMessage ReadMessage() => incoming.TryTake(out NetIncomingMessage m) ? m : null;

        // Blocks until a message arrives; null on timeout.
        public NetIncomingMessage WaitMessage(int timeoutMs) => incoming.TryTake(out NetIncomingMessage m, timeoutMs) ? m : null;

        internal void Enqueue(NetIncomingMessage msg) => incoming.Add(msg);

        internal void StartReader(NetConnection conn)
        {
            Thread t = new Thread(() =>
            {
                byte[] data;
                while ((data = conn.Receive()) != null)
                {
                    Enqueue(new NetIncomingMessage(NetIncomingMessageType.Data, conn, data));
                }
                conn.socket.Close();
                OnClosed(conn);
                Enqueue(NetIncomingMessage.Status(conn, NetConnectionStatus.Disconnected, "closed"));
            });
            t.IsBackground = true;
            t.Start();
        }

        internal virtual void OnClosed(NetConnection conn) { }
    }
}
