// Stand-in for Lidgren.Network: TCP client (plays the game client in tests); Connect blocks until connected.
using System.Net.Sockets;

namespace Lidgren.Network
{
    public class NetClient : NetPeer
    {
        public NetConnection ServerConnection { get; private set; }

        public void Connect(string host, int port)
        {
            ServerConnection = new NetConnection(new TcpClient(host, port));
            StartReader(ServerConnection);
        }

        public void SendMessage(NetOutgoingMessage msg) => ServerConnection.Send(msg);

        public void Disconnect(string reason) => ServerConnection?.Disconnect(reason);
    }
}
