/*
 * Update reads every pending Lidgren message. Data messages become MsgNetClient, tagged with the
 * user id bound to the sender's connection, and are queued for the games. A disconnect drops the
 * binding and tells the game manager. connUsers and userConns are the two directions of one
 * binding and change together under bindLock, because game threads call SendMsg, GameMsg and
 * UnloadUser.
 */
using System;
using System.Collections.Generic;
using Lidgren.Network;
using ZData;
using ZServer.Game;

namespace ZServer
{
    // Network thread: receives client messages into Data.threads.netToGame and sends server messages
    // to the connection bound to a user (binding made by MsgGameUserData after login).
    public class ServerNet : GameThread, INetUser
    {
        private NetServer server;
        private int port;
        private readonly object bindLock = new object();
        /// <summary>
        /// Invariant: connUsers[c] == u exactly when userConns[u] == c.
        /// </summary>
        private readonly Dictionary<NetConnection, uint> connUsers = new Dictionary<NetConnection, uint>();
        private readonly Dictionary<uint, NetConnection> userConns = new Dictionary<uint, NetConnection>();

        public ServerNet(int sleepWait, string threadName) : base(sleepWait, threadName, 0) { }

        protected override void Init()
        {
            server = new NetServer(Data.gameConfig.port);
            server.Start();
            Console.WriteLine("Listening on port " + server.Port);
            port = server.Port;
        }

        protected override void Update(float dt)
        {
            NetIncomingMessage inMsg;
            while ((inMsg = server.ReadMessage()) != null)
            {
                // Other message types are read and dropped.
                if (inMsg.MessageType == NetIncomingMessageType.Data) Receive(inMsg);
                else if (inMsg.MessageType == NetIncomingMessageType.StatusChanged && (NetConnectionStatus)inMsg.ReadByte() == NetConnectionStatus.Disconnected) Disconnected(inMsg.SenderConnection);
            }
        }

        private void Receive(NetIncomingMessage inMsg)
        {
            // Wire order: int32 type, json string, then for clanFlag an int32 length and that many
            // bytes; the reads must follow it.
            EMsgNetClient type = (EMsgNetClient)inMsg.ReadInt32();
            string json = inMsg.ReadString();
            MsgNetClient msg = type == EMsgNetClient.clanFlag ? new MsgClientClanFlag { flag = inMsg.ReadBytes(inMsg.ReadInt32()) } : new MsgNetClient();
            msg.type = type;
            msg.json = json;
            lock (bindLock)
            {
                // TryGetValue leaves the id at 0 for a connection not bound to a user.
                connUsers.TryGetValue(inMsg.SenderConnection, out msg.id);
            }
            msg.address = inMsg.SenderConnection;
            msg.netUser = this;
            Data.threads.netToGame.Add(msg);
        }

        private void Disconnected(NetConnection conn)
        {
            uint userId;
            lock (bindLock)
            {
                // A connection never bound to a user sends no notice.
                if (!connUsers.Remove(conn, out userId)) return;
                userConns.Remove(userId);
            }
            Data.threads.gameToGameManager.Add(new MsgGameUserStatusConnect(userId, 0, false, this));
        }

        public void SendMsg(MsgNetServer msg)
        {
            NetConnection conn;
            lock (bindLock)
            {
                // A message for an unbound user is dropped silently.
                if (!userConns.TryGetValue(msg.id, out conn)) return;
            }
            SendMsg(msg, conn);
        }

        // Written on the caller's (game) thread, so the message reflects the game state at the call.
        public void SendMsg(MsgNetServer msg, NetConnection address)
        {
            NetOutgoingMessage outMsg = server.CreateMessage();
            msg.Write(outMsg);
            server.SendMessage(outMsg, address);
        }

        public void GameMsg(MsgGame msg)
        {
            if (!(msg is MsgGameUserData data)) return;
            lock (bindLock)
            {
                // Example: user 5 on connection A logs in again from B. A's binding is removed,
                // any user bound to B loses its entry in userConns, then 5 and B point at each
                // other.
                UnbindUser(data.user.id);
                if (connUsers.TryGetValue(data.address, out uint oldUser)) userConns.Remove(oldUser);
                connUsers[data.address] = data.user.id;
                userConns[data.user.id] = data.address;
            }
        }

        public void UnloadUser(uint userId)
        {
            lock (bindLock)
            {
                UnbindUser(userId);
            }
        }

        private void UnbindUser(uint userId)
        {
            // Removes both directions so the invariant holds.
            if (userConns.Remove(userId, out NetConnection conn)) connUsers.Remove(conn);
        }

        public int GetPort()
        {
            return port;
        }

        protected override void OnTerminate()
        {
            server.Shutdown("server stop");
        }
    }
}
