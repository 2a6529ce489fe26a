// Stand-in for Lidgren.Network: TCP server: accept loop + one reader thread per connection.
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lidgren.Network
{
    public class NetServer : NetPeer
    {
        public int Port { get; private set; }
        private TcpListener listener;
        private readonly List<NetConnection> connections = new List<NetConnection>();

        /// <summary>
        /// Lidgren's NetServer takes a NetPeerConfiguration, not a port, and runs over UDP.
        /// </summary>
        public NetServer(int port)
        {
            Port = port;
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Any, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Thread t = new Thread(AcceptLoop);
            t.IsBackground = true;
            t.Start();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    NetConnection conn = new NetConnection(listener.AcceptTcpClient());
                    lock (connections) { connections.Add(conn); }
                    Enqueue(NetIncomingMessage.Status(conn, NetConnectionStatus.Connected, ""));
                    StartReader(conn);
                }
            }
            catch (SocketException) { }
            catch (System.ObjectDisposedException) { }
            catch (System.InvalidOperationException) { } // stopped by Shutdown
        }

        internal override void OnClosed(NetConnection conn)
        {
            lock (connections) { connections.Remove(conn); }
        }

        public void SendMessage(NetOutgoingMessage msg, NetConnection recipient) => recipient.Send(msg);

        public void Shutdown(string reason)
        {
            listener?.Stop();
            lock (connections)
            {
                // Connections close without sending the reason, which Lidgren delivers to the
                // remote side.
                foreach (NetConnection c in connections) c.Disconnect(reason);
            }
        }
    }
}
